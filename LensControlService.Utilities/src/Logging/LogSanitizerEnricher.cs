using Serilog.Core;
using Serilog.Events;

namespace LensControlService.Utilities.Logging;

/// <summary>
/// Replaces control characters in the string properties of every log event, so that values from
/// devices or clients cannot forge log lines.
/// </summary>
public class LogSanitizerEnricher : ILogEventEnricher
{
    public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
    {
        foreach (var property in logEvent.Properties.ToList())
        {
            if (property.Value is ScalarValue { Value: string text } && text.Any(char.IsControl))
            {
                logEvent.AddOrUpdateProperty(propertyFactory.CreateProperty(property.Key, Logger.SanitizeForLogs(text)));
            }
        }
    }
}
