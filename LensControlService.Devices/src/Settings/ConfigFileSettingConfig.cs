/*
 * A write-only setting that forwards the value to the device with verification skipped; reads
 * return null, so no current value is ever reported.
 */
using System.Threading;
using System.Threading.Tasks;
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.ValnenexDeviceApi;

namespace LensControlService.Devices.Settings;

internal class ConfigFileSettingConfig : SettingConfigBase
{
    private readonly IDeviceOperations deviceOperations;

    internal ConfigFileSettingConfig(string settingName, IDeviceOperations deviceOperations) : base(settingName)
    {
        this.deviceOperations = deviceOperations;
    }

    public override async Task<Setting?> GetAsync(string deviceId, IAttachedDevice device)
    {
        return await Task.FromResult((Setting?)null);
    }

    /// <summary>
    /// The request is rebuilt rather than copied, so the target comes from the attached device's
    /// type and primary bus path, not from data, and any field not listed here is dropped. Device
    /// errors propagate, and true is returned only after the write completes.
    /// </summary>
    public override async Task<bool?> SetAsync(DeviceSettingRequestData data, IAttachedDevice device,
        CancellationToken cancellationToken)
    {
        // Skip setting confirmation for these operations.
        await deviceOperations.SetSettingAsync(new DeviceSettingRequestData
        {
            DeviceType = device.DeviceType,
            Path = device.PrimaryConnectionBusDeviceId,
            SettingName = data.SettingName,
            SettingValue = data.SettingValue,
            SettingValueCompound = data.SettingValueCompound,
            AutoMode = data.AutoMode,
            SkipVerification = true
        }, cancellationToken);

        return true;
    }
}
