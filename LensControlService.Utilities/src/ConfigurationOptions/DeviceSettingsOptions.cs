/*
 * Device settings bound from DeviceSettings; the slew limit defaults to 15 seconds.
 */
namespace LensControlService.Utilities.ConfigurationOptions;

public class DeviceSettingsOptions
{
    public const string OptionsSection = "DeviceSettings";
    public long MaximumSlewSeconds { get; set; } = 15;
}
