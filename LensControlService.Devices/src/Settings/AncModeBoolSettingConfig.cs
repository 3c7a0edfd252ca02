using System.Threading;
using System.Threading.Tasks;
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.Devices.Settings.SettingConfigInheritanceBases;
using LensControlService.PolyDeviceApi;

namespace LensControlService.Devices.Settings;

/// <summary>
/// Addes setting data for the ANC Mode setting.
/// This is needed since its Meta information differs from the original setting data, not just a fringe setting.
/// This specifically does that.
///
/// This setting has the same ID as the original setting, but as an output, this does not pass the input directly.
/// Rather, we return a new converted setting from the one provided (but sets the ID to not be the value accessed).
///
/// To prevent future confusion, the ID is set, but to the same value, to make the creation more obvious.
///
/// This setting is the primary accessor of the custom Bool-Enum values.
/// </summary>
internal class AncModeBoolSettingConfig : AncTransparencySettingsConfigBase
{
    private readonly IDeviceOperations deviceOperations;

    public AncModeBoolSettingConfig(string settingName, IDeviceOperations deviceOperations)
        : base(settingName, deviceOperations, "Anc Mode Active")
    {
        this.deviceOperations = deviceOperations;
    }

    /// <inheritdoc />
    public override async Task<Setting?> GetAsync(string deviceId,
        IAttachedDevice device)
    {
        Setting? settingTask = await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, "ANC Mode");
        // Converts the enum to a bool where "Standard" means true and "Off" means false.
        return TryConvertingToBoolVersion(settingTask, device, true, "Standard", "Off");
    }

    /// <inheritdoc />
    public override async Task<bool?> SetAsync(DeviceSettingRequestData data, IAttachedDevice device,
        CancellationToken cancellationToken)
    {
        // A request that cannot be mapped back to "Standard" or "Off" is rejected with false and
        // nothing is written.
        if (ConvertSettingBackFromBoolToEnumVersion(data, "Standard", "Off") is { } conversion)
        {
            await deviceOperations.SetSettingAsync(conversion, cancellationToken);
            // The state setting is only updated when turning ANC on; switching off leaves it
            // alone.
            if (data is {SettingValue: not null} &&
                bool.TryParse(data.SettingValue.ToString(), out bool boolValue)
                && boolValue)
            {
                await TrySettingAncTransparencyStateSetting(data, cancellationToken);
            }

            return true;
        }

        return false;
    }
}
