/*
 * Event log settings from the EventLog section: source, log name and minimum Serilog level.
 */
using Serilog.Events;

namespace LensControlService.Utilities.ConfigurationOptions;

public class EventLogOptions
{
    public const string EventLog = "EventLog";

    public string SourceName { get; set; }

    public string LogName { get; set; }

    public LogEventLevel MinimumLevel { get; set; }
}
