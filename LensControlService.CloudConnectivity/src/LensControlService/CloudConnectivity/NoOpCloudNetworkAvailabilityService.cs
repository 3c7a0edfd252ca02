namespace LensControlService.CloudConnectivity;

/// <summary>
/// No-op implementation of cloud network availability for testing or offline scenarios.
/// This service always reports that cloud is available.
/// It does not perform any actual network probing.
/// </summary>
internal sealed class NoOpCloudNetworkAvailabilityService
{
    /// <summary>
    /// Always returns true - no-op implementation assumes cloud is always available.
    /// </summary>
    public bool IsCloudAvailable => true;

    /// <summary>
    /// Never fires - no-op implementation does not perform actual network monitoring.
    /// </summary>
#pragma warning disable 0067 // The event is never used in the no-op implementation
    public event EventHandler? CloudAvailable;

    /// <summary>
    /// Nothing ever raises this event, so subscribers are never notified.
    /// </summary>
    public event EventHandler? CloudUnavailable;

#pragma warning restore 0067

    /// <summary>
    /// Always returns true immediately - no-op implementation assumes cloud is always available.
    /// </summary>
    public Task<bool> WaitForAvailabilityAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        // The timeout and the token are ignored, so this never throws on cancellation.
        return Task.FromResult(true);
    }

    /// <summary>
    /// No-op dispose - nothing to clean up.
    /// </summary>
    public void Dispose()
    {
    }
}
