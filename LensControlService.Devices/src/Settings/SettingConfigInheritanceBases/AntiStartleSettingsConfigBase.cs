namespace LensControlService.Devices.Settings.SettingConfigInheritanceBases;

/// <summary>
/// Combines the standard "Anti Startle" and the enhanced "Anti-Startle" boolean settings into the
/// one enum setting "Anti Startle 2": Off, On (standard) or Enhanced (both).
/// </summary>
internal abstract class AntiStartleSettingsConfigBase : SettingConfigBase
{
    private const string CombinedSettingName = "Anti Startle 2";

    protected AntiStartleSettingsConfigBase(string settingName)
        : base(settingName)
    {
    }

    /// <summary> The values of the two device settings for each combined value. </summary>
    protected static IReadOnlyDictionary<string, (bool StandardValue, bool EnhancedValue)> AntiStartleCombinedToRealSettingMap { get; } =
        new Dictionary<string, (bool StandardValue, bool EnhancedValue)>
        {
            ["Off"] = (false, false),
            ["On"] = (true, false),
            ["Enhanced"] = (true, true),
        };

    /// <summary> Null unless the device has both settings. </summary>
    protected static Setting? CreateCombinedAntiStartleSetting(Setting? standardSetting, Setting? enhancedSetting)
    {
        if (standardSetting is null || enhancedSetting is null)
        {
            return null;
        }

        bool.TryParse(standardSetting.Value?.ToString(), out var standardValue);
        bool.TryParse(enhancedSetting.Value?.ToString(), out var enhancedValue);
        var combinedValue = enhancedValue ? "Enhanced" : standardValue ? "On" : "Off";

        return new Setting
        {
            Name = CombinedSettingName,
            Value = combinedValue,
            ValueEnum = combinedValue,
            Meta = new BusListSettingsMetadata
            {
                Type = "enum",
                PossibleValues = [.. AntiStartleCombinedToRealSettingMap.Keys],
                DefaultValue = "Off",
                DefaultEnumValue = "Off",
                ReadOnly = (standardSetting.Meta?.ReadOnly ?? false) || (enhancedSetting.Meta?.ReadOnly ?? false),
            },
        };
    }
}
