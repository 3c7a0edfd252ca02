/*
 * Command and arguments read from the Shutdown configuration section.
 */
namespace LensControlService.Utilities.ConfigurationOptions;

public class ShutdownOptions
{
    public const string Shutdown = "Shutdown";

    public string Command { get; set; }

    public string Arguments { get; set; }
}
