/*
 * Reports the firmware version stored on the attached device object. A write only republishes the
 * written string as a firmware-version change and does not send it to the device. Every change
 * notification also re-reads "Language Selection" from the device and raises it as a change.
 */
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.PolyDeviceApi;

namespace LensControlService.Devices.Settings;

internal class FirmwareVersionSettingConfig : SettingConfigBase
{
    public FirmwareVersionSettingConfig(string settingName, IDeviceOperations deviceOperations) : base(settingName)
        => this.deviceOperations = deviceOperations;

    /// <summary>
    /// Last string written through SetAsync; CreateFirmwareVersionSetting publishes it.
    /// </summary>
    private string? value;
    private readonly IDeviceOperations deviceOperations;

    /// <inheritdoc/>
    public override async Task<Setting> GetAsync(string deviceId, IAttachedDevice device )
    {
        // A device with no known firmware version returns null, not an empty setting.
        if(string.IsNullOrEmpty(device.FirmwareVersion))
        {
            return null;
        }

        return await Task.FromResult(new Setting() { Name = SettingName, Value = device.FirmwareVersion, ValueString = device.FirmwareVersion });
    }

    /// <inheritdoc/>
    public override async Task<bool?> SetAsync(DeviceSettingRequestData data, IAttachedDevice device, CancellationToken cancellationToken)
    {
        // The "as" cast turns any value that is not a string, such as a number, into null, so the
        // write returns false and nothing is raised.
        value = data.SettingValue as string;
        if (value == null)
        {
            return false;
        }

        // The change is raised on the thread pool; the token only stops the work from starting if
        // it is already cancelled.
        await Task.Run(() =>
        {
            InvokeSettingChanged(CreateFirmwareVersionSetting());
        }, cancellationToken);

        return true;
    }

    public override Setting OnSettingChanged(Setting changedSetting, IAttachedDevice device)
    {
        // Any failure while reading the language is swallowed, so the changed setting is still
        // returned unchanged.
        try
        {
            // We need to cache the language selection since it is not sent as a setting item.
            var currentLangauge = deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, "Language Selection").Result;
            InvokeSettingChanged(currentLangauge);

        }
        catch
        {

        }
        return changedSetting;
    }

    private Setting CreateFirmwareVersionSetting()
        => new() { Name = SettingName, Value = value, ValueString = value };
}
