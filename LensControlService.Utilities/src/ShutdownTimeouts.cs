namespace LensControlService.Utilities;

/// <summary>
/// How long shutdown waits for the work of background services; the host's timeout covers the
/// longest of them.
/// </summary>
public static class ShutdownTimeouts
{
    public static readonly TimeSpan DefaultBackgroundService = TimeSpan.FromSeconds(5);

    /// <summary> The device library needs longer to release its devices. </summary>
    public static readonly TimeSpan DevicesBackgroundService = TimeSpan.FromSeconds(10);

    public static readonly TimeSpan ServiceHost = TimeSpan.FromSeconds(15);
}
