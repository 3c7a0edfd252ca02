using System.Collections.Concurrent;
using System.Diagnostics;

namespace LensControlService.DeviceLibraries.JalreLix.Statistics;

/// <summary>
/// Counts the library's notifications per kind and records when each device reached each state,
/// measured from the library's start, for a summary in the log.
/// </summary>
internal sealed class DeviceTimingStatistics
{
    private static readonly TimeSpan DeferredLoggingDelay = TimeSpan.FromMinutes(1);
    private readonly ILogger logger;
    private readonly Stopwatch sinceStart = Stopwatch.StartNew();
    private readonly ConcurrentDictionary<string, int> notificationCounts = new();
    private readonly ConcurrentDictionary<(string BusId, DeviceState State), (string Name, long Milliseconds)> firstStateTimes = new();

    public DeviceTimingStatistics(ILogger logger)
    {
        this.logger = logger;
    }

    public void TrackNotification(string type, string deviceId)
    {
        notificationCounts.AddOrUpdate(type, 1, (_, count) => count + 1);
    }

    public void TrackDeviceState(string busId, string name, DeviceState state)
    {
        firstStateTimes.TryAdd((busId, state), (name, sinceStart.ElapsedMilliseconds));
    }

    /// <summary>
    /// Logs the statistics once, a minute from now, unless cancelled before.
    /// </summary>
    public void ScheduleDeferredLogging(CancellationToken cancellationToken)
    {
        _ = Task.Delay(DeferredLoggingDelay, cancellationToken)
            .ContinueWith(_ => LogAllTimingStatistics(), cancellationToken, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.Default);
    }

    public void LogAllTimingStatistics()
    {
        if (!logger.IsEnabled(LogLevel.Debug))
        {
            return;
        }

        foreach (var (type, count) in notificationCounts)
        {
            logger.LogDebug("Device library notifications {Type}: {Count}", type, count);
        }

        foreach (var ((busId, state), (name, milliseconds)) in firstStateTimes)
        {
            logger.LogDebug("[{BusId}] \"{Name}\" first {State} after {Milliseconds} ms", busId, name, state, milliseconds);
        }
    }
}
