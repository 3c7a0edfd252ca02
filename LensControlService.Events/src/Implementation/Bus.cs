using System.Collections.Concurrent;

namespace LensControlService.Events.Implementation;

/// <summary>
/// Delivers each published event to every other subscription with a handler for its type.
/// Blocking handlers run in order on the receiving subscription's event loop
/// (ReceiveEvents / WaitForEventsAsync); non-blocking handlers start at once on the thread pool.
/// </summary>
public sealed class Bus : IBus
{
    private readonly ILogger<Bus> logger;
    private readonly object subscriptionsLock = new();
    /// <summary>
    /// Never changed in place; each change assigns a new list under the lock.
    /// </summary>
    private List<Subscription> subscriptions = [];

    public Bus(ILogger<Bus> logger)
    {
        this.logger = logger;
    }

    public ISubscription Subscribe(string ownerName)
    {
        var subscription = new Subscription(this, ownerName);
        lock (subscriptionsLock)
        {
            subscriptions = [.. subscriptions, subscription];
        }

        return subscription;
    }

    private void Unsubscribe(Subscription subscription)
    {
        lock (subscriptionsLock)
        {
            subscriptions = subscriptions.Where(s => s != subscription).ToList();
        }
    }

    private void Publish(Subscription source, IEvent outgoingEvent)
    {
        // The list is replaced, never changed, so it can be read without the lock.
        foreach (var subscription in subscriptions)
        {
            // A subscription never receives its own events.
            if (subscription != source)
            {
                subscription.Deliver(outgoingEvent);
            }
        }
    }

    private sealed class Subscription : ISubscription
    {
        private readonly Bus bus;
        private readonly string ownerName;
        private readonly ConcurrentDictionary<Type, List<Action<IEvent>>> blockingHandlers = new();
        private readonly ConcurrentDictionary<Type, List<Func<IEvent, Task>>> nonBlockingHandlers = new();
        private readonly ConcurrentQueue<(IEvent Event, Action<IEvent> Handler)> queue = new();
        private readonly SemaphoreSlim queued = new(0);
        private readonly ConcurrentDictionary<Task, bool> runningHandlers = new();

        public Subscription(Bus bus, string ownerName)
        {
            this.bus = bus;
            this.ownerName = ownerName;
        }

        public ISubscription RegisterBlocking<T>(Action<T> handler) where T : class, IEvent
        {
            // Delivery matches with IsInstanceOfType, so a handler for a base type or interface
            // also gets derived events. An event matching several registered types is queued once
            // per matching handler.
            blockingHandlers.GetOrAdd(typeof(T), _ => []).Add(e => handler((T)e));
            return this;
        }

        public ISubscription RegisterNonBlocking<T>(Func<T, Task> handler) where T : class, IEvent
        {
            nonBlockingHandlers.GetOrAdd(typeof(T), _ => []).Add(e => handler((T)e));
            return this;
        }

        public void Publish(IEvent outgoingEvent)
        {
            bus.Publish(this, outgoingEvent);
        }

        public void Deliver(IEvent incomingEvent)
        {
            foreach (var (type, handlers) in blockingHandlers)
            {
                if (type.IsInstanceOfType(incomingEvent))
                {
                    // A snapshot, so handlers registered during delivery wait for the next event.
                    foreach (var handler in handlers.ToList())
                    {
                        queue.Enqueue((incomingEvent, handler));
                        // One release per queued item keeps the semaphore's count equal to the
                        // queue's length.
                        queued.Release();
                    }
                }
            }

            foreach (var (type, handlers) in nonBlockingHandlers)
            {
                if (type.IsInstanceOfType(incomingEvent))
                {
                    foreach (var handler in handlers.ToList())
                    {
                        // Non-blocking handlers run concurrently, in no set order.
                        var task = Task.Run(() => handler(incomingEvent));
                        runningHandlers[task] = true;
                        // Removes the finished task from tracking and logs a failure. Handler
                        // exceptions never reach the publisher.
                        task.ContinueWith(finished =>
                        {
                            runningHandlers.TryRemove(finished, out _);
                            if (finished.Exception is not null)
                            {
                                bus.logger.LogError(finished.Exception, "{Owner} failed to handle {Event}", ownerName, incomingEvent.GetType().Name);
                            }
                        }, TaskScheduler.Default);
                    }
                }
            }
        }

        /// <summary>
        /// Runs the blocking handlers of the events queued so far, in arrival order.
        /// </summary>
        public void ReceiveEvents()
        {
            // Does not block. Events queued while this loop runs are handled in the same call.
            while (queued.Wait(0))
            {
                Handle();
            }
        }

        /// <summary>
        /// Runs the blocking handlers as events arrive until the token is cancelled, then returns.
        /// </summary>
        public async Task WaitForEventsAsync(CancellationToken cancellationToken)
        {
            try
            {
                while (true)
                {
                    // A cancelled wait ends the loop and the method returns normally.
                    await queued.WaitAsync(cancellationToken);
                    Handle();
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
            }
        }

        public void WaitForAsyncHandlersToComplete(CancellationToken cancellationToken)
        {
            // Waits only for handlers running now. Throws OperationCanceledException on
            // cancellation, or AggregateException if a handler faulted.
            Task.WaitAll(runningHandlers.Keys.ToArray(), cancellationToken);
        }

        public void Dispose()
        {
            // A publish already walking the old list may still deliver here once.
            bus.Unsubscribe(this);
        }

        private void Handle()
        {
            if (!queue.TryDequeue(out var item))
            {
                return;
            }

            try
            {
                item.Handler(item.Event);
            }
            catch (Exception exception)
            {
                // The failure is logged and the next queued event is still handled.
                bus.logger.LogError(exception, "{Owner} failed to handle {Event}", ownerName, item.Event.GetType().Name);
            }
        }
    }
}
