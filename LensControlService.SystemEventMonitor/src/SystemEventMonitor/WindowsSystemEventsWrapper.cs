/*
 * Raises InternetAvailable or InternetUnavailable from NetworkChange availability changes.
 * IsNetworkAvailable reads the current state directly from NetworkInterface.
 */
using System.Net.NetworkInformation;

namespace SystemEventMonitor;

/// <summary>
/// Wrapper class for <see cref="NetworkChange"/> to allow mocking int tests.
/// </summary>
public class NetworkChangeEventsWrapper : INetworkChangeEvents, IDisposable
{
    private bool disposed;
    private const string PingAddress = "8.8.8.8";

    public event EventHandler InternetAvailable;
    public event EventHandler InternetUnavailable;

    public NetworkChangeEventsWrapper()
    {
        // Empty handlers let the direct invocations below run without a null check when nobody has
        // subscribed.
        InternetAvailable = (e, q) => { };
        InternetUnavailable = (e, q) => { };
        NetworkChange.NetworkAvailabilityChanged += HandleNetworkAvailabilityChanged;
    }

    public bool IsNetworkAvailable()
    {
        return NetworkInterface.GetIsNetworkAvailable();
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        // NetworkChange is static and holds this handler, keeping the object reachable until it is
        // removed; removal happens only once, on the disposing path.
        if (!disposed && disposing)
        {
            NetworkChange.NetworkAvailabilityChanged -= HandleNetworkAvailabilityChanged;
        }

        disposed = true;
    }

    private void HandleNetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
    {
        // For example, IsAvailable == false raises InternetUnavailable.
        if (e.IsAvailable)
        {
            InternetAvailable(this, EventArgs.Empty);
        }
        else
        {
            InternetUnavailable(this, EventArgs.Empty);
        }
    }
}
