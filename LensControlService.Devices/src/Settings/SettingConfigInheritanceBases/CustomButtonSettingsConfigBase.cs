namespace LensControlService.Devices.Settings.SettingConfigInheritanceBases;

/// <summary>
/// Splits a "Custom Button" setting that offers "Microsoft Teams" into two virtual settings: the
/// provider (Microsoft Teams or the other providers) and the button's behavior for the other
/// providers.
/// </summary>
internal abstract class CustomButtonSettingsConfigBase : SettingConfigBase
{
    private const string TeamsValue = "Microsoft Teams";
    private const string OtherProvidersValue = "Other Providers";

    protected CustomButtonSettingsConfigBase(string settingName)
        : base(settingName)
    {
    }

    protected static Setting CreateVirtualSettingForProvidersOnly(Setting customButtonSetting)
    {
        var provider = customButtonSetting.Value?.ToString() == TeamsValue ? TeamsValue : OtherProvidersValue;
        return new Setting
        {
            Name = "Custom Button Provider",
            Value = provider,
            ValueEnum = provider,
            Meta = new BusListSettingsMetadata
            {
                Type = "enum",
                PossibleValues = [TeamsValue, OtherProvidersValue],
                DefaultValue = TeamsValue,
                DefaultEnumValue = TeamsValue,
            },
        };
    }

    /// <summary>
    /// The behavior is disabled, and has no value, while the button is given to Microsoft Teams.
    /// </summary>
    protected static Setting CreateVirtualSettingForBehaviorOnly(Setting customButtonSetting)
    {
        var value = customButtonSetting.Value?.ToString();
        var isTeams = value == TeamsValue;
        var behaviors = customButtonSetting.Meta?.PossibleValues.Where(possibleValue => possibleValue != TeamsValue).ToList() ?? [];
        return new Setting
        {
            Name = "Custom Button Behavior",
            Value = isTeams ? null : value,
            ValueEnum = isTeams ? null : value,
            Meta = new BusListSettingsMetadata
            {
                Type = "enum",
                PossibleValues = behaviors,
                DefaultEnumValue = behaviors.FirstOrDefault(),
                Enabled = !isTeams,
            },
        };
    }
}
