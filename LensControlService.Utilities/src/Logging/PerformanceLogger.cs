using System.Diagnostics;

namespace LensControlService.Utilities.Logging;

/// <summary>
/// Measures the time from its creation to its disposal and logs it with the given message
/// template and arguments.
/// </summary>
public sealed class PerformanceLogger : IDisposable
{
    private readonly ILogger logger;
    private readonly string template;
    private readonly LogLevel logLevel;
    private readonly object?[] args;
    private readonly Stopwatch stopwatch = Stopwatch.StartNew();

    public PerformanceLogger(ILogger logger, string methodName, params object?[] args)
        : this(logger, methodName, LogLevel.Debug, args)
    {
    }

    public PerformanceLogger(ILogger logger, string methodName, LogLevel logLevel, params object?[] args)
    {
        this.logger = logger;
        this.template = methodName;
        this.logLevel = logLevel;
        this.args = args;
    }

    public void Dispose()
    {
        stopwatch.Stop();
        if (logger.IsEnabled(logLevel))
        {
            logger.Log(logLevel, template + " took {ElapsedMilliseconds} ms", [.. args, stopwatch.ElapsedMilliseconds]);
        }
    }
}
