/*
 * A log file path paired with an integer log level.
 */
namespace LensControlService.Utilities.DeviceStructures;

public class Log
{
    public string Path { get; set; } = string.Empty;
    public int LogLevel { get; set; }
}
