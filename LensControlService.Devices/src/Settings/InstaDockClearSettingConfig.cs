/*
 * Forwards a clear request to the device with verification skipped. It then re-reads "InstaDock
 * Distance" and raises it as changed, so listeners get the value from after the clear, and returns
 * true once both calls finish.
 */
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.PolyDeviceApi;

namespace LensControlService.Devices.Settings;

/// <summary>
/// Represents the InstaDockClearSettingConfig setting list
/// </summary>
internal class InstaDockClearSettingConfig : SettingConfigBase
{
    private readonly IDeviceOperations deviceOperations;

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="settingName">The name of the setting</param>
    public InstaDockClearSettingConfig(string settingName, IDeviceOperations deviceOperations) : base(settingName) 
        => this.deviceOperations = deviceOperations;

    /// <inheritdoc />
    public override async Task<bool?> SetAsync(DeviceSettingRequestData data, IAttachedDevice device, CancellationToken cancellationToken)
    {
        // The record copy keeps every other request field and only sets SkipVerification to true.
        await deviceOperations.SetSettingAsync(data with { SkipVerification = true }, cancellationToken);
        
        // The distance is read only after the clear has been awaited, so it reflects the cleared
        // state.
        var setting = await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, "InstaDock Distance", cancellationToken);
        InvokeSettingChanged(setting);

        return true;
    }
}
