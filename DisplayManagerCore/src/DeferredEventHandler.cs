using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DisplayManagerCore
{
    /// <summary>
    ///  This class handles events that need to be processed after a delay.
    /// </summary>
    public class DeferredEventHandler<T> : IDisposable
    {
        /// <summary>
        /// Upper bound on each wait while the queue is empty or holds no ready event, so cancellation
        /// is noticed within one cycle.
        /// </summary>
        private readonly int _cycleTimeMs;
        private readonly Action<T> _processEvent;
        private readonly Func<T, DateTime, bool> _isReadyToProcess;
        private Task _eventProcessingTask;
        private CancellationToken _cancellationToken;
        /// <summary>
        /// Keyed by event, so a repeated event keeps one entry with its latest time.
        /// </summary>
        private Dictionary<T, DateTime> _events;

        /// <summary>
        /// The worker task starts here, so events added right after construction are already picked
        /// up.
        /// </summary>
        public DeferredEventHandler(int cycleTimeMs, Func<T, DateTime, bool> isReadyToProcess, Action<T> processEvent, CancellationToken cancellationToken)
        {
            _cycleTimeMs = cycleTimeMs;
            _isReadyToProcess = isReadyToProcess;
            _processEvent = processEvent;
            _cancellationToken = cancellationToken;
            _events = new Dictionary<T, DateTime>();
            _eventProcessingTask = Task.Run(() =>
            {
                Thread.CurrentThread.Name = $"DeferredEventHandler<{typeof(T).Name}>-EventProcessingThread";
                Log.Information($"Thread name: {Thread.CurrentThread.Name} started");
                ProcessEvents();
                Log.Information($"Thread name: {Thread.CurrentThread.Name} ended");
            });
        }

        public void Dispose()
        {
            // Dispose blocks until the caller's token is cancelled, because it cannot cancel it
            // itself; calling it with a live token waits until another party cancels.
            if (!_cancellationToken.IsCancellationRequested)
            {
                // Wait on the cancellation token to be signaled
                _cancellationToken.WaitHandle.WaitOne();
            }
            // The worker exits only after cancellation, so this wait returns once the loop sees
            // the token.
            _eventProcessingTask?.Wait();
            _eventProcessingTask = null;
            _events.Clear();
        }

        public void ProcessEvents()
        {
            while (!_cancellationToken.IsCancellationRequested)
            {
                try
                {
                    List<KeyValuePair<T, DateTime>> _eventsSnapshot;

                    lock (_events)
                    {
                        // Wait on the monitor object until an event is available or a timeout occurs
                        while (_events.Count == 0 && !_cancellationToken.IsCancellationRequested)
                        {
                            // The timeout rechecks cancellation even when no pulse arrives.
                            Monitor.Wait(_events, _cycleTimeMs);
                        }

                        // Take a snapshot of the events dictionary while holding the lock
                        _eventsSnapshot = _events.ToList();
                    }

                    // Process the events outside the lock
                    bool anyProcessed = false;
                    foreach (var eventData in _eventsSnapshot)
                    {
                        T eventObj = eventData.Key;
                        DateTime eventTime = eventData.Value;
                        // Events not yet ready stay queued and are checked again on the next pass.
                        if (_isReadyToProcess(eventObj, eventTime))
                        {
                            // Remove the event from the dictionary before processing it
                            lock (_events)
                            {
                                // Removing before processing means an event re-added during
                                // processing is kept as a new entry, not dropped.
                                _events.Remove(eventObj);
                            }

                            _processEvent(eventObj);
                            anyProcessed = true;
                        }
                    }

                    // With none ready, the next pass waits one cycle (or until an event is added or
                    // removed) instead of spinning.
                    if (!anyProcessed)
                    {
                        lock (_events)
                        {
                            if (_events.Count > 0 && !_cancellationToken.IsCancellationRequested)
                            {
                                Monitor.Wait(_events, _cycleTimeMs);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // One failing event is logged and the loop continues; the remaining snapshot
                    // entries wait for the next pass.
                    Log.Error($"Exception in OnDeviceChanged: {ex.Message}");
                }
            }
        }

        public void AddEvent(T eventObj)
        {
            lock (_events)
            {
                // A repeat resets the timestamp, so a burst of identical events delays processing
                // until it settles.
                if (_events.TryGetValue(eventObj, out var existingTime))
                {
                    // Update the existing entry with the new timestamp
                    _events[eventObj] = DateTime.Now;
                }
                else
                {
                    // Add a new entry to the dictionary
                    _events.Add(eventObj, DateTime.Now);
                }

                // Signal the monitor object that a new event is available
                Monitor.Pulse(_events);
            }
        }

        public void RemoveEvent(T eventObj)
        {
            lock (_events)
            {
                if (_events.ContainsKey(eventObj))
                {
                    _events.Remove(eventObj);
                    // Wakes the worker so it re-reads the queue.
                    Monitor.Pulse(_events);
                }
            }
        }

        public bool HasEvent(T eventObj)
        {
            lock (_events)
            {
                return _events.ContainsKey(eventObj);
            }
        }
    }
}
