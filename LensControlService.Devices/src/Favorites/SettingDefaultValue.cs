/*
 * Record pairing a setting name with a default value of any type.
 */
namespace LensControlService.Devices.Favorites
{
    public record SettingDefaultValue
    {
        public required string SettingName { get; init; }
        public required object DefaultValue { get; init; }
    }
}
