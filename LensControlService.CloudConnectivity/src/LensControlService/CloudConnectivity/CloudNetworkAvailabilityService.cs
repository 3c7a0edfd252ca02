namespace LensControlService.CloudConnectivity;

using LensControlService.Events;
using LensControlService.Interfaces;
using LensControlService.Utilities.ConfigurationOptions;
using Microsoft.Extensions.Options;
using global::SystemEventMonitor;

/// <summary>
/// Service that monitors cloud connectivity availability.
/// Probes cloud endpoints at startup and on network change events to determine if cloud is reachable.
/// Other services can subscribe to availability state changes or wait for availability.
/// </summary>
public sealed class CloudNetworkAvailabilityService : EventProducingBackgroundService
{
    private readonly IHttpClient httpClient;
    private readonly INetworkChangeEvents networkChangeEvents;
    /// <summary>
    /// Built once in the constructor and never changed, so probes read it without the lock. It
    /// holds at most one endpoint, and an empty list makes every probe succeed.
    /// </summary>
    private readonly List<Uri> requiredEndpoints;
    private readonly object stateLock = new();
    /// <summary>
    /// Volatile so that IsCloudAvailable and the fast path in WaitForAvailabilityAsync can read it
    /// without taking stateLock. Writes happen only under stateLock.
    /// </summary>
    private volatile bool isCloudAvailable;
    /// <summary>
    /// Swapped for a fresh instance on each transition to available. RunContinuationsAsynchronously
    /// keeps waiters from resuming inline while stateLock is held.
    /// </summary>
    private TaskCompletionSource<bool> availabilityTcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Only feeds the log text in TransitionToUnavailable. A network-loss event sets it to 1
    /// instead of incrementing it.
    /// </summary>
    private int consecutiveFailures;
    private bool disposed;

    /// <summary>
    /// Gets a value indicating whether the cloud is currently available.
    /// </summary>
    public bool IsCloudAvailable => this.isCloudAvailable;

    public CloudNetworkAvailabilityService(
        ILogger<CloudNetworkAvailabilityService> logger,
        IOptions<CloudNetworkAvailabilityOptions> options,
        IConfiguration configuration,
        IEnvironmentProvider environmentProvider,
        IBus eventBus,
        IHttpClient httpClient,
        INetworkChangeEvents networkChangeEvents)
        : base(logger, nameof(CloudNetworkAvailabilityService), eventBus)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(environmentProvider);
        ArgumentNullException.ThrowIfNull(httpClient);
        ArgumentNullException.ThrowIfNull(networkChangeEvents);

        this.httpClient = httpClient;
        this.networkChangeEvents = networkChangeEvents;
        this.requiredEndpoints = BuildRequiredEndpoints(configuration, environmentProvider);

        // Start as unavailable until we have proof that the cloud service is reachable.
        this.isCloudAvailable = false;
        this.consecutiveFailures = 0;

        this.logger.LogInformation(
            "[NetworkResiliency] CloudNetworkAvailabilityService initialized. Monitoring {EndpointCount} endpoints: {Endpoints}",
            this.requiredEndpoints.Count,
            string.Join(", ", this.requiredEndpoints));
    }

    protected override async Task InitializeAsync(CancellationToken gracefulShutdownToken)
    {
        this.logger.LogInformation("[NetworkResiliency] CloudNetworkAvailabilityService starting (event-driven mode, no polling)...");

        // Subscribe to network change events from the system event monitor
        this.networkChangeEvents.InternetAvailable += this.OnInternetAvailable;
        this.networkChangeEvents.InternetUnavailable += this.OnInternetUnavailable;

        // Perform initial probe to establish baseline cloud availability state
        await this.ProbeAndUpdateAvailabilityAsync(gracefulShutdownToken);
    }

    private async Task ProbeAndUpdateAvailabilityAsync(CancellationToken cancellationToken)
    {
        // All exceptions are swallowed here, which the async void network handler depends on. An
        // exception escaping from an async void method would bring down the process.
        try
        {
            var probeSuccessful = await this.ProbeEndpointsAsync(cancellationToken);
            this.UpdateAvailabilityState(probeSuccessful);
            this.logger.LogInformation(
                "[NetworkResiliency] Probe completed, cloud available: {IsAvailable}",
                this.isCloudAvailable);
        }
        catch (Exception ex)
        {
            this.logger.LogError(ex, "[NetworkResiliency] Error during probe, assuming cloud unavailable");
        }
    }

    protected override void Shutdown(CancellationToken ungracefulShutdownToken)
    {
        // Unsubscribe from network change events
        this.networkChangeEvents.InternetAvailable -= this.OnInternetAvailable;
        this.networkChangeEvents.InternetUnavailable -= this.OnInternetUnavailable;

        this.logger.LogInformation("[NetworkResiliency] CloudNetworkAvailabilityService shutdown complete");
    }

    private async Task<bool> ProbeEndpointsAsync(CancellationToken cancellationToken)
    {
        // With no AuthAudience configured there is nothing to probe, and the service reports the
        // cloud as available.
        if (this.requiredEndpoints.Count == 0)
        {
            this.logger.LogWarning("[NetworkResiliency] No required endpoints configured, assuming cloud is available");
            return true;
        }

        // All required endpoints must be reachable for the probe to succeed.
        foreach (var endpoint in this.requiredEndpoints)
        {
            var endpointReachable = await this.ProbeEndpointAsync(endpoint, cancellationToken);
            if (!endpointReachable)
            {
                this.logger.LogDebug("[NetworkResiliency] Endpoint {Endpoint} is not reachable, cloud considered unavailable", endpoint);
                return false;
            }
        }

        return true;
    }

    private async Task<bool> ProbeEndpointAsync(Uri endpoint, CancellationToken cancellationToken)
    {
        try
        {
            // Use HEAD request for lightweight probe
            using var request = new HttpRequestMessage(HttpMethod.Head, endpoint);
            // The status code is deliberately ignored, so reaching the server at all counts as
            // success.
            using var response = await this.httpClient.SendAsync(request, cancellationToken);

            // We consider any HTTP response (including 4xx/5xx) as "reachable"
            // because a 401/403 still means DNS worked and TLS handshake succeeded
            return true;
        }
        catch (HttpRequestException)
        {
            // DNS resolution failure, connection refused, TLS failure, etc.
            return false;
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Timeout
            return false;
        }
        catch (InvalidOperationException ex)
        {
            this.logger.LogDebug(ex, "[NetworkResiliency] Invalid operation when probing endpoint {Endpoint}", endpoint);
            return false;
        }
        catch (Exception ex)
        {
            this.logger.LogDebug(ex, "[NetworkResiliency] Unexpected error probing endpoint {Endpoint}", endpoint);
            return false;
        }
    }

    private void UpdateAvailabilityState(bool probeSuccessful)
    {
        lock (this.stateLock)
        {
            // A transition happens only when the state actually flips, so repeated results of the
            // same kind publish nothing.
            if (probeSuccessful)
            {
                this.consecutiveFailures = 0;
                this.logger.LogTrace("[NetworkResiliency] Probe successful");

                if (!this.isCloudAvailable)
                {
                    this.TransitionToAvailable();
                }
            }
            else
            {
                this.consecutiveFailures++;
                this.logger.LogTrace("[NetworkResiliency] Probe failed");

                // Any failed probe immediately indicates unavailability
                if (this.isCloudAvailable)
                {
                    this.TransitionToUnavailable();
                }
            }
        }
    }

    private void TransitionToAvailable()
    {
        this.logger.LogInformation("[NetworkResiliency] Cloud is now AVAILABLE");
        this.isCloudAvailable = true;
        this.consecutiveFailures = 0;

        // Signal any waiters that cloud is now available
        var oldTcs = Interlocked.Exchange(ref this.availabilityTcs, new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously));
        oldTcs.TrySetResult(true);

        // Publish event for other services
        this.subscription.Publish(new CloudAvailable());
    }

    private void TransitionToUnavailable()
    {
        this.logger.LogWarning(
            "[NetworkResiliency] Cloud is now UNAVAILABLE (after {ConsecutiveFailures} consecutive failures)",
            this.consecutiveFailures);
        this.isCloudAvailable = false;

        // Publish event for other services
        this.subscription.Publish(new CloudUnavailable());
    }

    /// <summary>
    /// Waits for cloud availability with a timeout.
    /// </summary>
    /// <param name="timeout">Maximum time to wait.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>True if cloud became available, false if timeout occurred.</returns>
    public async Task<bool> WaitForAvailabilityAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        // Fast path without the lock. The state may change right after this read.
        if (this.isCloudAvailable)
        {
            return true;
        }

        this.logger.LogDebug("[NetworkResiliency] Waiting for cloud availability (timeout: {Timeout})", timeout);

        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(timeout);

            // The source is read once here. If it is replaced before this wait starts, the caller
            // waits for the next transition or the timeout.
            await this.availabilityTcs.Task.WaitAsync(cts.Token);

            // The task can complete and the cloud can then drop again before this check, so the
            // flag is rechecked and false is returned.
            if (!this.isCloudAvailable)
            {
                this.logger.LogDebug("[NetworkResiliency] Cloud state changed after wait, rechecking...");
                return false;
            }

            this.logger.LogDebug("[NetworkResiliency] Cloud became available");
            return true;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            this.logger.LogDebug("[NetworkResiliency] Timeout waiting for cloud availability");
            return false;
        }
        catch (OperationCanceledException)
        {
            this.logger.LogDebug("[NetworkResiliency] Wait for cloud availability cancelled");
            throw;
        }
    }

    private static List<Uri> BuildRequiredEndpoints(IConfiguration configuration, IEnvironmentProvider environmentProvider)
    {
        var endpoints = new HashSet<string>();

        // Get AuthAudience from configuration
        var authAudience = configuration[$"Lens:{environmentProvider.Lens}:AuthAudience"];

        // The auth audience host serves as a canary for overall cloud API availability.
        if (!string.IsNullOrWhiteSpace(authAudience))
        {
            // Append "healthcheck" path to auth audience for internet availability checks
            var healthcheckEndpoint = $"{authAudience}healthcheck";
            endpoints.Add(healthcheckEndpoint);
        }

        // A malformed audience value throws UriFormatException from the constructor.
        return [.. endpoints.Select(e => new Uri(e))];
    }

    private async void OnInternetAvailable(object? sender, EventArgs e)
    {
        this.logger.LogInformation("[NetworkResiliency] Internet available event received, probing cloud endpoints...");

        // Probe to confirm cloud is actually accessible
        await this.ProbeAndUpdateAvailabilityAsync(CancellationToken.None);
    }

    private void OnInternetUnavailable(object? sender, EventArgs e)
    {
        this.logger.LogInformation("[NetworkResiliency] Internet unavailable event received, immediately marking cloud as unavailable");

        lock (this.stateLock)
        {
            // The count is reset to 1 rather than incremented, so the log reports a single
            // failure.
            this.consecutiveFailures = 1; // Treat as immediate failure

            if (this.isCloudAvailable)
            {
                this.TransitionToUnavailable();
            }
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (!this.disposed && disposing)
        {
            // Any pending waiter receives OperationCanceledException instead of hanging. The fresh
            // source created by later transitions is unaffected.
            this.availabilityTcs?.TrySetCanceled();
            this.disposed = true;
        }

        base.Dispose(disposing);
    }
}
