/*
 * Helpers for settings that depend on the device's "ANC Transparency State". The overloads that
 * take a device read that state synchronously and pass it to overloads that compare it with a
 * configured state value. On a match of shape and state, each returns a new Setting copy named
 * with an " Advanced" or " Bool" suffix and hides the original through its Meta.Visible; otherwise
 * it returns null. ConvertSettingBackFromBoolToEnumVersion maps a bool write request back to the
 * enum setting, and TrySettingAncTransparencyStateSetting writes the configured state to the
 * device.
 */
namespace LensControlService.Devices.Settings.SettingConfigInheritanceBases;

using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LensControlService.Devices.Device;
using LensControlService.DeviceLibraries;
using LensControlService.PolyDeviceApi;

internal class AncTransparencySettingsConfigBase : SettingConfigBase
{
    private readonly IDeviceOperations deviceOperations;
    /// <summary>
    /// State value in which this setting counts as active. It is the default comparison in both
    /// conversions and the value written by TrySettingAncTransparencyStateSetting; when null, the
    /// conversions that read the device return null.
    /// </summary>
    private readonly string ancTransparencyStateSettingDefaultValueWhenThisShouldBeEnabled;

    public AncTransparencySettingsConfigBase(string settingName, IDeviceOperations deviceOperations, string ancTransparencyStateSettingDefaultValueWhenThisShouldBeEnabled)
        : base(settingName)
    {
        this.deviceOperations = deviceOperations;
        this.ancTransparencyStateSettingDefaultValueWhenThisShouldBeEnabled = ancTransparencyStateSettingDefaultValueWhenThisShouldBeEnabled;
    }

    /// <summary>
    /// Blocks on the device read so synchronous overrides can call it; any exception from the read
    /// or the conversion yields null.
    /// </summary>
    protected Setting TrySwitchingToAdvancedMode(Setting setting, IAttachedDevice device)
    {
        try
        {
            var ancTransparencyStateSetting = this.deviceOperations
                .GetSettingAsync(device.PrimaryConnectionBusDeviceId, "ANC Transparency State")
                .GetAwaiter()
                .GetResult();
            return this.TrySwitchingToAdvancedMode(setting, device, ancTransparencyStateSetting?.ValueEnum);
        }
        catch
        {
        }

        return null;
    }

    protected Setting TrySwitchingToAdvancedMode(Setting setting, IAttachedDevice device, string ancTransparencyStateSettingValue, string settingValueWhenShouldBeEnabled = null)
    {
        // An explicit value overrides the configured one, so another setting, such as ANC Mode
        // against "Anc Mode Active", can get an advanced copy.
        settingValueWhenShouldBeEnabled ??= this.ancTransparencyStateSettingDefaultValueWhenThisShouldBeEnabled;

        if (settingValueWhenShouldBeEnabled == null)
        {
            return null;
        }

        try
        {
            // Only the two active states qualify; any other state, including null, leaves the
            // setting as it is and returns null.
            if (this.HasAncTransparencyStateProperValue(ancTransparencyStateSettingValue))
            {
                // The original's Meta is hidden before the copy gets its own Meta record, so the
                // original stays hidden and the copy visible. Example: configured "Transparency
                // Mode Active", state "Anc Mode Active", value "Environment" gives a visible,
                // disabled "<name> Advanced".
                setting.Meta.Visible = false;

                return setting with
                {
                    Name = string.Join(' ', setting.Name, "Advanced"),
                    Meta = setting.Meta with
                    {
                        Enabled = setting.ValueEnum != "Off" && ancTransparencyStateSettingValue == settingValueWhenShouldBeEnabled,
                        Visible = true,
                    },
                };
            }
        }
        catch
        {
        }

        return null;
    }

    protected async Task TrySettingAncTransparencyStateSetting(DeviceSettingRequestData childSettingdata, CancellationToken cancellationToken)
    {
        var currentValue = await this.deviceOperations.GetSettingAsync(childSettingdata.Path, "ANC Transparency State");
        // Writes only when the device reports a non-null state that differs from the configured
        // one, reusing the child request's routing fields.
        if (currentValue.ValueEnum != null && currentValue.ValueEnum != this.ancTransparencyStateSettingDefaultValueWhenThisShouldBeEnabled)
        {
            var convertedDataRequest = new DeviceSettingRequestData()
            {
                DeviceType = childSettingdata.DeviceType,
                AutoMode = childSettingdata.AutoMode,
                Path = childSettingdata.Path,
                SkipVerification = childSettingdata.SkipVerification,
                SettingName = "ANC Transparency State",
                SettingValue = this.ancTransparencyStateSettingDefaultValueWhenThisShouldBeEnabled,
            };
            await this.deviceOperations.SetSettingAsync(convertedDataRequest, cancellationToken);
        }
    }

    protected Setting TryConvertingToBoolVersion(Setting originalSetting, IAttachedDevice device, bool defaultValue, string enumValueForTrue, string enumValueForFalse = "Off")
    {
        try
        {
            var transparencyModeSetting = this.deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, "ANC Transparency State")
            .GetAwaiter()
            .GetResult();
            return this.TryConvertingToBoolVersion(originalSetting, transparencyModeSetting.ValueEnum, this.ancTransparencyStateSettingDefaultValueWhenThisShouldBeEnabled, defaultValue, enumValueForTrue, enumValueForFalse);
        }
        catch
        {
        }

        return null;
    }

    protected Setting TryConvertingToBoolVersion(Setting originalSetting, string ancTransparencyStateSettingValue, string stateSettingValueWhenShouldBeActive, bool defaultValue, string enumValueForTrue, string enumValueForFalse = "Off")
    {
        if (stateSettingValueWhenShouldBeActive == null)
        {
            return null;
        }

        var shouldBeTrue = ancTransparencyStateSettingValue == stateSettingValueWhenShouldBeActive;

        // Converts only settings whose two possible values are exactly the true and false enums.
        // Example: values "Environment" and "Off", current "Environment", state matching the
        // active value gives true; any other state gives false.
        if (originalSetting.Meta.PossibleValues.Count == 2 &&
            originalSetting.Meta.PossibleValues.Contains(enumValueForTrue) &&
            originalSetting.Meta.PossibleValues.Contains(enumValueForFalse))
        {
            var newBoolValue = originalSetting.ValueEnum == enumValueForTrue && shouldBeTrue;

            originalSetting.Meta.Visible = false;

            return originalSetting with
            {
                Name = string.Join(' ', originalSetting.Name, "Bool"),
                Value = newBoolValue,
                ValueBool = newBoolValue,
                ValueEnum = null,
                Meta = originalSetting.Meta with
                {
                    PossibleValues = ["true", "false"],
                    DefaultValue = defaultValue,
                    DefaultBoolValue = defaultValue,
                    DefaultEnumValue = null,
                    Visible = true,
                }
            };
        }

        return null;
    }

    protected DeviceSettingRequestData ConvertSettingBackFromBoolToEnumVersion(DeviceSettingRequestData boolSetting, string enumValueForTrue, string enumValueForFalse = "Off")
    {
        // Accepts any value whose text parses as a bool. Example: "Transparency Mode Bool" with
        // true and "Environment" becomes "Transparency Mode" with "Environment"; null or non-bool
        // values return null.
        if (boolSetting.SettingValue != null && bool.TryParse(boolSetting.SettingValue.ToString(), out bool boolValue))
        {
            var convertedValue = boolValue ? enumValueForTrue : enumValueForFalse;
            return boolSetting with
            {
                SettingName = boolSetting.SettingName.Replace(" Bool", string.Empty),
                SettingValue = convertedValue,
            };
        }

        return null;
    }

    private bool HasAncTransparencyStateProperValue(string value) => value == "Anc Mode Active" || value == "Transparency Mode Active";
}
