/*
 * Waits for a ManualResetEventSlim by polling it at a fixed interval until it is set, the token is
 * canceled, or a retry budget taken from the maximum wait runs out. Success returns true. Timeout
 * and cancellation are logged and rethrown. Any other exception is logged as an error and turned
 * into false.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace LensControlService.Utilities
{
    public class EventAwaiter : IEventAwaiter
    {
        private readonly ILogger<EventAwaiter> logger;

        public EventAwaiter(ILogger<EventAwaiter> logger)
        {
            this.logger = logger;
        }

        public async Task<bool> AwaitForEventAsync(AwaitForEventData data, CancellationToken cancellationToken)
        {
            try
            {
                // An event that is already set returns true at once, with no delay and no log
                // entry.
                if (data.EventToAwait.IsSet)
                {
                    return true;
                }

                var maxLength = TimeSpan.FromSeconds(data.AwaitForEventMaxLengthInSeconds);
                var retryTimeInterval = TimeSpan.FromSeconds(data.AwaitForEventRetryIntervalInSeconds);
                // The budget is a double and may be fractional: 10 s max with a 2 s interval gives
                // 5, and 5 s with 2 s gives 2.5.
                var numberOfRetries = maxLength.TotalSeconds / retryTimeInterval.TotalSeconds;

                var counter = 0;

                // State is checked only between delays, so an event that gets set is noticed up to
                // one interval late.
                while (!data.EventToAwait.IsSet && !cancellationToken.IsCancellationRequested)
                {
                    // If the token is canceled during the delay, this throws an
                    // OperationCanceledException, which the first catch handles.
                    await Task.Delay(retryTimeInterval, cancellationToken);

                    // The budget is checked after each delay and before the event is checked
                    // again. With a budget of 5, counter values 0 to 4 pass and the sixth delay
                    // throws, so the wait can last about 12 s instead of 10.
                    if (counter++ >= numberOfRetries)
                    {
                        var exceptionMessage = $"Waiting for {data.EventName} timed-out";
                        
                        if (logger.IsEnabled(LogLevel.Information))
                        {
                            logger.LogInformation(exceptionMessage);
                        }
                        
                        throw new TimeoutException(exceptionMessage);
                    }
                }

                // This covers a loop that ended through cancellation without Delay throwing, so
                // cancellation never reaches the success path.
                cancellationToken.ThrowIfCancellationRequested();

                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation(
                        "Waiting for {EventName} interrupted, event happened: {EventHappened}",
                        data.EventName, data.EventToAwait.IsSet);
                }

                return true;
            }
            catch (OperationCanceledException)
            {
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("Waiting for {EventName} canceled, exiting", data.EventName);
                }
                
                throw;
            }
            catch (TimeoutException)
            {
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("Waiting for {EventName} timed-out, rethrowing", data.EventName);
                }
                
                throw;
            }
            catch (Exception e)
            {
                // Any other failure is not rethrown; the caller gets false. One example is
                // Task.Delay rejecting a negative interval.
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(e, "Unexpected error while waiting for {EventName}", data.EventName);
                }
                
                return false;
            }
        }
    }
}
