using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.PolyDeviceApi;
using LensControlService.Utilities.Device;

namespace LensControlService.Devices.Settings;

/// <summary>
/// Represents the EarCushionSettingConfig class
/// </summary>
/// <remarks>
/// Workaround!
///     Ear cushion setting has futher functionality related to setting hearing profile
///     for that we added new property "EarCushionType" to Device, 
///     but this setting does not reach device object. Because this setting reach very early stage than
///     device is discovered
///     So we need to send this setting on every state refresh whenever configured
/// </remarks>
internal class EarCushionSettingConfig : SettingConfigBase
{
    private readonly IDeviceOperations deviceOperations;
    /// <summary>
    /// Per instance flag: the device read and event happen at most once, even if the cushion type
    /// changes later.
    /// </summary>
    private bool wasCushionSettingSentOnce;

    /// <summary>
    /// Cunstructor
    /// </summary>
    /// <param name="settingName"> The name of the setting</param>
    public EarCushionSettingConfig(string settingName, IDeviceOperations deviceOperations) : base(settingName) => this.deviceOperations = deviceOperations;

    /// <inheritdoc />
    public override void UpdateSettingList(string deviceId, IAttachedDevice device, List<Setting> existingSettings, bool includesCurrentValues)
    {
        // Runs only when the device listed "Ear Cushion Type", so the blocking read below does not
        // hit an unsupported setting.
        if (existingSettings.Any(sett => sett.Name == "Ear Cushion Type")
            && !wasCushionSettingSentOnce)
        {
            var setting = deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, "Ear Cushion Type").Result;
            // Stored on the device before the event so listeners see the matching cushion type.
            device.EarCushionType = setting.ValueEnum.ToEarCushionType();
            InvokeSettingChanged(setting);
            wasCushionSettingSentOnce = true;
        }
    }
}
