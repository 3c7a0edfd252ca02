/*
 * Memory cache settings: a default lifetime, names to exclude, per-name lifetimes matched by
 * substring, and a memory tracking switch.
 */
namespace LensControlService.Utilities.ConfigurationOptions;

public class MemoryCacheConfiguration
{
    public TimeSpan DefaultDurationInHours { get; set; }

    public bool EnableMemoryTracking { get; set; }

    public List<string> ExcludeContaining { get; set; } = new();

    public List<DurationRule> DurationRules { get; set; } = new();
}

public class DurationRule
{
    public string ContainsName { get; set; } = string.Empty;

    public TimeSpan DurationInHours { get; set; }
}
