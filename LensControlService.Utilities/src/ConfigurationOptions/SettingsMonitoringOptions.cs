/*
 * Switch and intervals for settings monitoring; off by default, with a minimum of 1 and a fallback
 * of 300 when unset.
 */
namespace LensControlService.Utilities.ConfigurationOptions;

public class SettingsMonitoringOptions
{
    public const string SettingsMonitoring = "SettingsMonitoring";
    public bool Enabled { get; set; }

    public long MinimumInterval { get; set; } = 1;

    public long FallbackInterval { get; set; } = 300;

    public bool ForceFallbackInterval { get; set; }
}
