/*
 * Contract for internet availability notifications and an on-demand availability check.
 */
namespace SystemEventMonitor;

public interface INetworkChangeEvents
{
    event EventHandler InternetAvailable;

    event EventHandler InternetUnavailable;

    bool IsNetworkAvailable();
}
