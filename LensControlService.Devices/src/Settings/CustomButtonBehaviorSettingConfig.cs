/*
 * Exposes a behavior-only view of the device's "Custom Button" setting when that setting lists
 * "Microsoft Teams" as a possible value, and sends writes back to "Custom Button". In every other
 * case, reads fall back to the base class.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.Devices.Settings.SettingConfigInheritanceBases;
using LensControlService.ValnenexDeviceApi;

namespace LensControlService.Devices.Settings;

internal class CustomButtonBehaviorSettingConfig : CustomButtonSettingsConfigBase
{
    private readonly IDeviceOperations deviceOperations;

    public CustomButtonBehaviorSettingConfig(string settingName, IDeviceOperations deviceOperations) : base(settingName)
    {
        this.deviceOperations = deviceOperations;
    }

    public override async Task<Setting> GetAsync(string deviceId, IAttachedDevice device)
    {
        var setting = await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId,
            "Custom Button", CancellationToken.None);
        // If the Teams option is missing, or the device returns no setting or metadata, the base
        // implementation decides the result.
        return setting?.Meta?.PossibleValues?.Contains("Microsoft Teams") == true
            ? CreateVirtualSettingForBehaviorOnly(setting)
            : await base.GetAsync(deviceId, device);
    }

    public override void UpdateSettingList(string deviceId, IAttachedDevice device, List<Setting> existingSettings,
        bool includesCurrentValues)
    {
        var setting =
            existingSettings.FirstOrDefault(s => s.Name == "Custom Button");

        // The virtual entry is appended next to the real one; the base behaviour is not invoked,
        // and no existing entry with this name is removed first.
        if (setting != null && setting.Meta.PossibleValues.Contains("Microsoft Teams"))
            existingSettings.Add(CreateVirtualSettingForBehaviorOnly(setting));
    }

    public override async Task<bool?> SetAsync(DeviceSettingRequestData data, IAttachedDevice device,
        CancellationToken cancellationToken)
    {
        // Only the name changes on the copy; the value, path and other fields go to the device as
        // sent.
        var clonedData = data with { SettingName = "Custom Button" };
        await deviceOperations.SetSettingAsync(clonedData, cancellationToken);

        return true;
    }
}
