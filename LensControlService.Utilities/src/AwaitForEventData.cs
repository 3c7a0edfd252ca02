/*
 * Immutable bundle of the event to wait on, its log name, the maximum wait and the polling
 * interval, in seconds.
 */
using System.Threading;

namespace LensControlService.Utilities
{
    public record AwaitForEventData
    (
        ManualResetEventSlim EventToAwait,
        string EventName,
        double AwaitForEventMaxLengthInSeconds,
        double AwaitForEventRetryIntervalInSeconds
    );
}
