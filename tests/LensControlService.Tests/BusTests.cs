/*
 * Exercises the in-process event bus through its subscriptions. A subscription registers handlers
 * for each event type and publishes to the other subscriptions. Blocking handlers wait in a queue
 * until the receiver drains it, either with ReceiveEvents or with a WaitForEventsAsync loop.
 * Non-blocking handlers run without either. The tests also cover a handler that throws and a
 * subscription that has been disposed.
 */
using LensControlService.Events;
using LensControlService.Events.Implementation;
using Microsoft.Extensions.Logging.Abstractions;

namespace LensControlService.Tests;

public class BusTests
{
    private record Ping(int Number) : IEvent;

    private readonly Bus bus = new(NullLogger<Bus>.Instance);

    [Fact]
    public async Task BlockingHandlersRunOnTheReceiverLoopInOrderAndSkipThePublisher()
    {
        var received = new List<int>();
        // The publisher's handler records negated numbers, so the later equality checks prove that
        // the publisher never receives its own events.
        var publisher = bus.Subscribe("publisher").RegisterBlocking<Ping>(ping => received.Add(-ping.Number));
        var receiver = bus.Subscribe("receiver").RegisterBlocking<Ping>(ping => received.Add(ping.Number));

        publisher.Publish(new Ping(1));
        publisher.Publish(new Ping(2));
        // Publishing only queues events for blocking handlers, so nothing runs until the receiver
        // drains its queue.
        Assert.Empty(received);

        receiver.ReceiveEvents();
        Assert.Equal([1, 2], received);

        using var stop = new CancellationTokenSource();
        // The loop handles events as they arrive until the token is cancelled, so Ping 3 is
        // handled without another ReceiveEvents call.
        var loop = receiver.WaitForEventsAsync(stop.Token);
        publisher.Publish(new Ping(3));
        await WaitUntil(() => received.Count == 3);
        stop.Cancel();
        await loop;
        Assert.Equal([1, 2, 3], received);
    }

    [Fact]
    public async Task NonBlockingHandlersRunWithoutAReceiveLoop()
    {
        var handled = new TaskCompletionSource<int>();
        bus.Subscribe("receiver").RegisterNonBlocking<Ping>(ping =>
        {
            handled.SetResult(ping.Number);
            return Task.CompletedTask;
        });

        bus.Subscribe("publisher").Publish(new Ping(7));

        Assert.Equal(7, await handled.Task.WaitAsync(TimeSpan.FromSeconds(5)));
    }

    [Fact]
    public void AHandlerThatThrowsDoesNotStopTheOthers()
    {
        var received = new List<int>();
        var receiver = bus.Subscribe("receiver")
            .RegisterBlocking<Ping>(_ => throw new InvalidOperationException())
            .RegisterBlocking<Ping>(ping => received.Add(ping.Number));
        var publisher = bus.Subscribe("publisher");

        publisher.Publish(new Ping(1));
        publisher.Publish(new Ping(2));
        receiver.ReceiveEvents();

        Assert.Equal([1, 2], received);
    }

    [Fact]
    public void ADisposedSubscriptionReceivesNothing()
    {
        var received = 0;
        var receiver = bus.Subscribe("receiver").RegisterBlocking<Ping>(_ => received++);
        receiver.Dispose();

        bus.Subscribe("publisher").Publish(new Ping(1));
        receiver.ReceiveEvents();

        Assert.Equal(0, received);
    }

    /// <summary>
    /// Polls up to 100 times at 50 ms, about five seconds in all, and returns quietly if it times
    /// out. Callers must therefore assert the outcome afterwards.
    /// </summary>
    internal static async Task WaitUntil(Func<bool> condition)
    {
        for (var i = 0; i < 100 && !condition(); i++)
        {
            await Task.Delay(50);
        }
    }
}
