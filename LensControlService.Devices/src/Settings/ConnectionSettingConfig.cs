/*
 * Reports a connection setting whose state is built by SubSettingHelper from "Manage All" and this
 * setting's name, with values read by name through the device's primary connection bus path.
 */
using System.Threading;
using System.Threading.Tasks;
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.ValnenexDeviceApi;

namespace LensControlService.Devices.Settings;

internal class ConnectionSettingConfig : SettingConfigBase
{
    private readonly IDeviceOperations deviceOperations;

    public ConnectionSettingConfig(string settingName, IDeviceOperations deviceOperations) : base(settingName)
    {
        this.deviceOperations = deviceOperations;
    }

    /// <summary>
    /// Reads pass CancellationToken.None, so a caller cannot cancel them through this config.
    /// </summary>
    public override async Task<Setting> GetAsync(string deviceId, IAttachedDevice device)
    {
        // Build Setting from this.SettingName depending on "Manage All" setting
        Setting setting = await SubSettingHelper.SetEnabledAndReturnSettingAsync(
            "Manage All",
            SettingName,
            name => deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, name, CancellationToken.None)
        );

        return setting;
    }
}
