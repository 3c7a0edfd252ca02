/*
 * Init-only description of a plugin with IDs, name, path and process names, defaulting to empty
 * rather than null.
 */
namespace CallControl.Plugins;

public class PluginInfo
{
    public int PluginId { get; init; }
    public Guid Guid { get; init; } = Guid.Empty;
    public string Name { get; init; } = string.Empty;
    public string Path { get; init; } = string.Empty;
    public IEnumerable<string> ProcessNames { get; init; } = Array.Empty<string>();
}
