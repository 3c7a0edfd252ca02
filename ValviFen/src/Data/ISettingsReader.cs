using System;

namespace ValviFen.Data;

/// <summary>
/// Interface for reading settings from the Valnenex Studio settings.
/// </summary>
public interface ISettingsReader
{
    /// <summary>
    /// Checks if dark mode is enabled in the settings.
    /// </summary>
    /// <returns>True if dark mode is enabled, false otherwise.</returns>
    bool IsDarkMode();
    
    /// <summary>
    /// Event raised when settings change (e.g., dark mode toggled).
    /// </summary>
    event Action? SettingsChanged;
}
