using LensControlService.Devices.Device;
using LensControlService.PolyDeviceApi;
using LensControlService.Utilities;

namespace LensControlService.Devices.Settings;

/// <summary>
/// Represents the SubSettingHandler for handling the diagnostics audio test action.
/// </summary>
/// <remarks>
/// The audio test runs 3 seconds regardless the number of times or the order of the commands.
/// Therefore the UI needs a way to ellapse the timer meanwhile device is doing its thing.
/// Instead of implementing timer based caching logic we simply set the "dummy" value here as it
/// triggers the cloud service to send github message and tells it soon this setting might change.
/// We could do this for other parents, but since we don't want to change settings if its value is not known
/// I chose this setting as a candidate.
/// </remarks>
internal class DiagnosticsAudioTestSettingConfig : SettingConfigBase
{
    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="settingName">The name of the setting</param>
    public DiagnosticsAudioTestSettingConfig(string settingName) : base(settingName)
    { }

    /// <inheritdoc />
    public override async Task<Setting> GetAsync(string deviceId, IAttachedDevice device)
    {
        // Always reports true without touching the device, so the UI can show the test as running.
        var diagonsticRunningSetting = new Setting() { Name = SettingName, Value = true };
        return await Task.FromResult(diagonsticRunningSetting);
    }

    /// <inheritdoc />
    public override void UpdateSettingList(string deviceId, IAttachedDevice device, List<Setting> existingSettings, bool includesCurrentValues)
    {
        // Only cameras get this setting, listed by name only.
        if (device.DeviceType == DeviceType.Camera)
        {
            existingSettings.Add(new Setting() { Name = SettingName });
        }
    }
}
