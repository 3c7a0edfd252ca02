/*
 * Drives the cloud availability service with a fake HTTP client and fake network events. It checks
 * that the service publishes CloudAvailable or CloudUnavailable on the bus only when its probed
 * state flips. A network-available event starts a probe of the configured audience URL. A
 * network-unavailable event marks the cloud down at once.
 */
using LensControlService.CloudConnectivity;
using LensControlService.Events;
using LensControlService.Events.Implementation;
using LensControlService.Interfaces;
using LensControlService.Utilities.ConfigurationOptions;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using SystemEventMonitor;

namespace LensControlService.Tests;

public class CloudNetworkAvailabilityTests
{
    private sealed class FakeHttpClient : IHttpClient
    {
        public bool Reachable { get; set; }
        public List<Uri?> Requests { get; } = [];

        public Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation)
        {
            Requests.Add(request.RequestUri);
            // Any response, even 401 Unauthorized, makes the service count the cloud as reachable.
            // The thrown HttpRequestException is what makes a probe fail here.
            return Reachable
                ? Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.Unauthorized))
                : throw new HttpRequestException("refused");
        }
    }

    private sealed class FakeNetwork : INetworkChangeEvents
    {
        public event EventHandler? InternetAvailable;
        public event EventHandler? InternetUnavailable;
        public bool IsNetworkAvailable() => true;
        public void RaiseAvailable() => InternetAvailable?.Invoke(this, EventArgs.Empty);
        public void RaiseUnavailable() => InternetUnavailable?.Invoke(this, EventArgs.Empty);
    }

    private sealed class FakeEnvironment : IEnvironmentProvider
    {
        public string Application => "Development";
        public string Lens => "Development";
    }

    [Fact]
    public async Task PublishesOnlyWhenTheProbedStateFlips()
    {
        var bus = new Bus(NullLogger<Bus>.Instance);
        var published = new List<string>();
        var listener = bus.Subscribe("listener")
            .RegisterBlocking<CloudAvailable>(_ => published.Add("available"))
            .RegisterBlocking<CloudUnavailable>(_ => published.Add("unavailable"));
        var http = new FakeHttpClient { Reachable = true };
        var network = new FakeNetwork();
        // The service reads the audience under the lens environment's name, so this key must match
        // FakeEnvironment's Lens value. The probe goes to the healthcheck path under that
        // audience.
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["Lens:Development:AuthAudience"] = "http://localhost:5999/" })
            .Build();
        using var service = new CloudNetworkAvailabilityService(NullLogger<CloudNetworkAvailabilityService>.Instance,
            Options.Create(new CloudNetworkAvailabilityOptions()), configuration, new FakeEnvironment(), bus, http, network);

        await service.StartAsync(CancellationToken.None);
        await BusTests.WaitUntil(() => service.IsCloudAvailable);
        Assert.Equal(new Uri("http://localhost:5999/healthcheck"), Assert.Single(http.Requests));

        // Two unavailable signals in a row must produce a single CloudUnavailable event, and the
        // state drops at once without awaiting anything.
        network.RaiseUnavailable();
        network.RaiseUnavailable();
        Assert.False(service.IsCloudAvailable);

        // A failed probe while the service is already unavailable publishes nothing, so the
        // growing request count is the only sign that it ran.
        http.Reachable = false;
        network.RaiseAvailable();
        await BusTests.WaitUntil(() => http.Requests.Count == 2);
        http.Reachable = true;
        network.RaiseAvailable();
        await BusTests.WaitUntil(() => service.IsCloudAvailable);

        // The listener drains everything queued during the whole run, so the list shows each flip
        // in order: up, down on the network signal, then up again.
        listener.ReceiveEvents();
        Assert.Equal(["available", "unavailable", "available"], published);
        await service.StopAsync(CancellationToken.None);
    }
}
