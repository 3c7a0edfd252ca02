using System.Collections.Concurrent;

namespace LensControlService.DeviceLibraries;

/// <summary>
/// Creates the debouncers that drop repeated library notifications.
/// </summary>
public interface ILibraryNotificationDebouncerFactory
{
    /// <summary>
    /// A debouncer whose repeat window is read from "NotificationDebouncing:{configKey}:WindowMilliseconds".
    /// </summary>
    ILibraryNotificationDebouncer<T> Create<T>(string configKey) where T : notnull;
}

/// <summary>
/// Tells whether a notification is new or a repeat of one processed within the window.
/// </summary>
public interface ILibraryNotificationDebouncer<in T>
{
    bool ShouldBeProcessed(T key);
}

public sealed class LibraryNotificationDebouncerFactory : ILibraryNotificationDebouncerFactory
{
    private const int DefaultWindowMilliseconds = 1000;
    private readonly IConfiguration configuration;

    public LibraryNotificationDebouncerFactory(IConfiguration configuration)
    {
        this.configuration = configuration;
    }

    public ILibraryNotificationDebouncer<T> Create<T>(string configKey) where T : notnull
    {
        var window = configuration.GetValue<int?>($"NotificationDebouncing:{configKey}:WindowMilliseconds") ?? DefaultWindowMilliseconds;
        return new LibraryNotificationDebouncer<T>(TimeSpan.FromMilliseconds(window));
    }

    private sealed class LibraryNotificationDebouncer<T> : ILibraryNotificationDebouncer<T> where T : notnull
    {
        private readonly TimeSpan window;
        private readonly ConcurrentDictionary<T, DateTime> lastProcessed = new();

        public LibraryNotificationDebouncer(TimeSpan window)
        {
            this.window = window;
        }

        public bool ShouldBeProcessed(T key)
        {
            var now = DateTime.UtcNow;
            foreach (var expired in lastProcessed.Where(entry => now - entry.Value >= window).ToList())
            {
                lastProcessed.TryRemove(expired.Key, out _);
            }

            return lastProcessed.TryAdd(key, now);
        }
    }
}
