using System;

namespace ValviFen.Data
{
    /// <summary>
    /// Service for managing application theme based on settings.
    /// </summary>
    public class ThemeService : IDisposable
    {
        /// <summary>
        /// Translates settings changes into theme change notifications.
        /// </summary>
        private readonly ISettingsReader _settingsReader;

        public event Action? ThemeChanged;

        public ThemeService(ISettingsReader settingsReader)
        {
            _settingsReader = settingsReader;
            // The reader may outlive this service, so Dispose must detach this handler.
            _settingsReader.SettingsChanged += OnSettingsChanged;
        }

        private void OnSettingsChanged()
        {
            ThemeChanged?.Invoke();
        }

        /// <summary>
        /// Gets whether dark mode is currently enabled.
        /// </summary>
        public bool IsDarkMode => _settingsReader.IsDarkMode();

        /// <summary>
        /// Gets the CSS class name for the current theme.
        /// </summary>
        public string GetThemeClass()
        {
            // The CSS class name follows the reader on every call and is never cached.
            return IsDarkMode ? "dark-theme" : "light-theme";
        }

        public void Dispose()
        {
            _settingsReader.SettingsChanged -= OnSettingsChanged;
        }
    }
}
