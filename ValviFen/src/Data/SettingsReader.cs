/*
 * Reads the DarkMode flag from settings.json in roaming app data and caches it in a field guarded
 * by one lock. It watches the file's folder so that edits, creations and deletions raise
 * SettingsChanged. The constructor loads the file once, then creates the watcher only if the
 * folder already exists. Change events are debounced by 100 ms and reloaded on a thread-pool task,
 * while a deletion resets to light mode on the watcher's thread. IsDarkMode only reads the cached
 * value, and Dispose detaches and disposes the watcher.
 */
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Text.Json;

namespace ValviFen.Data
{
    /// <summary>
    /// Service for reading settings from the Valnenex Studio settings file.
    /// </summary>
    public class SettingsReader : ISettingsReader, IDisposable
    {
        private readonly ILogger<SettingsReader> _logger;
        private readonly string _settingsFilePath;
        /// <summary>
        /// Stays null when the folder was missing at construction or the watcher setup threw, and
        /// then no file events arrive at all.
        /// </summary>
        private readonly FileSystemWatcher? _fileWatcher;
        /// <summary>
        /// Guards _isDarkMode, _lastFileChangeTime and _settingsLoadCount.
        /// </summary>
        private readonly object _lockObject = new object();
        private const int FILE_CHANGE_DEBOUNCE_MS = 100; // Debounce rapid file changes
        /// <summary>
        /// MinValue makes the first change event always pass the debounce check.
        /// </summary>
        private DateTime _lastFileChangeTime = DateTime.MinValue;
        /// <summary>
        /// False means light mode. LoadSettings leaves this unchanged when the file is missing or
        /// unreadable, so the last loaded value stays in effect.
        /// </summary>
        private bool _isDarkMode = false;
        /// <summary>
        /// Counts every load attempt that got the lock, including ones that found no file or failed
        /// to parse.
        /// </summary>
        private int _settingsLoadCount = 0;

        public event Action? SettingsChanged;

        public SettingsReader(ILogger<SettingsReader> logger)
        {
            _logger = logger;
            
            // Get the settings file path
            var programDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // Roaming AppData, not ProgramData, despite the variable name:
            // AppData\Valnenex\Valnenex Studio\settings.json.
            _settingsFilePath = Path.Combine(programDataPath, "Valnenex", HpPairConstants.ValnenexStudio, "settings.json");
            
            // Load initial settings
            LoadSettings();
            
            // Set up file watcher for settings changes
            try
            {
                var directory = Path.GetDirectoryName(_settingsFilePath);
                // A folder created after startup is not watched.
                if (!string.IsNullOrEmpty(directory) && Directory.Exists(directory))
                {
                    _fileWatcher = new FileSystemWatcher(directory)
                    {
                        Filter = Path.GetFileName(_settingsFilePath),
                        NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.Size
                    };
                    
                    // Created also triggers a reload, so a settings file recreated after deletion
                    // is read again.
                    _fileWatcher.Changed += OnSettingsFileChanged;
                    _fileWatcher.Created += OnSettingsFileChanged;
                    _fileWatcher.Deleted += OnSettingsFileDeleted;
                    _fileWatcher.EnableRaisingEvents = true;
                    
                    if (_logger.IsEnabled(LogLevel.Debug))
                    {
                        _logger.LogDebug("File watcher initialized for " + _settingsFilePath);
                    }
                }
            }
            catch (Exception ex)
            {
                if (_logger.IsEnabled(LogLevel.Warning))
                {
                    _logger.LogWarning(ex, "Failed to initialize file watcher for settings file");
                }
            }
        }

        private void OnSettingsFileChanged(object sender, FileSystemEventArgs e)
        {
            // Debounce rapid file changes to avoid multiple reloads
            lock (_lockObject)
            {
                var now = DateTime.UtcNow;
                // Example: an event at 0 ms reloads, one at 40 ms is dropped, and one at 150 ms
                // reloads. A dropped event schedules no later reload.
                if ((now - _lastFileChangeTime).TotalMilliseconds < FILE_CHANGE_DEBOUNCE_MS)
                {
                    return; // Skip this change, too soon after the last one
                }
                _lastFileChangeTime = now;
            }

            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation($"Settings file changed, reloading: {e.FullPath}");
            }

            // Reload settings on file change
            _ = Task.Run(() =>
            {
                // SettingsChanged is raised on the thread-pool thread after the load, even when
                // the load failed or timed out.
                LoadSettings();
                SettingsChanged?.Invoke();
            });
        }

        private void OnSettingsFileDeleted(object sender, FileSystemEventArgs e)
        {
            if (_logger.IsEnabled(LogLevel.Warning))
            {
                _logger.LogWarning($"Settings file deleted: {e.FullPath}. Reverting to default light mode.");
            }

            lock (_lockObject)
            {
                // The flag is reset under the lock, but the event below is raised outside it.
                _isDarkMode = false;
            }
            SettingsChanged?.Invoke();
        }

        public bool IsDarkMode()
        {
            lock (_lockObject)
            {
                return _isDarkMode;
            }
        }

        private void LoadSettings()
        {
            // The wait is bounded at 5 seconds. On timeout the cached value is kept, and the
            // method returns without calling Exit because it never entered the lock.
            if (!Monitor.TryEnter(_lockObject, TimeSpan.FromSeconds(5)))
            {
                if (_logger.IsEnabled(LogLevel.Warning))
                {
                    _logger.LogWarning("Timeout acquiring lock in LoadSettings");
                }
                return;
            }

            try
            {
                _settingsLoadCount++;
                
                if (!File.Exists(_settingsFilePath))
                {
                    if (_logger.IsEnabled(LogLevel.Warning))
                    {
                        _logger.LogWarning($"Settings file not found at: {_settingsFilePath}. Using default light mode.");
                    }
                    return;
                }

                var jsonContent = File.ReadAllText(_settingsFilePath);
                using var jsonDocument = JsonDocument.Parse(jsonContent);
                
                var root = jsonDocument.RootElement;
                if (root.TryGetProperty("DarkMode", out var darkModeProperty))
                {
                    // GetBoolean throws for a value that is not a JSON true or false, such as
                    // "yes". The catch below then keeps the previous value.
                    _isDarkMode = darkModeProperty.GetBoolean();
                    
                    if (_logger.IsEnabled(LogLevel.Information))
                    {
                        _logger.LogInformation($"Loaded DarkMode setting: {_isDarkMode} (load count: {_settingsLoadCount})");
                    }
                }
                else
                {
                    if (_logger.IsEnabled(LogLevel.Warning))
                    {
                        _logger.LogWarning("DarkMode property not found in settings.json. Using default light mode.");
                    }
                }
            }
            catch (Exception ex)
            {
                if (_logger.IsEnabled(LogLevel.Error))
                {
                    _logger.LogError(ex, $"Error reading settings from {_settingsFilePath}. Using default light mode.");
                }
            }
            finally
            {
                // Runs on every path after entry, including the early return for a missing file.
                Monitor.Exit(_lockObject);
            }
        }

        /// <summary>
        /// The handlers are detached before events are disabled and the watcher is disposed.
        /// </summary>
        public void Dispose()
        {
            if (_fileWatcher != null)
            {
                _fileWatcher.Changed -= OnSettingsFileChanged;
                _fileWatcher.Created -= OnSettingsFileChanged;
                _fileWatcher.Deleted -= OnSettingsFileDeleted;
                _fileWatcher.EnableRaisingEvents = false;
                _fileWatcher.Dispose();
                
                if (_logger.IsEnabled(LogLevel.Debug))
                {
                    _logger.LogDebug($"File watcher disposed. Total settings loads: {_settingsLoadCount}");
                }
            }
        }
    }
}
