/*
 * Holds the string vocabularies for camera settings: two maps that translate tracking modes
 * between the lower-case UI values and the title-case camera values, arrays of movement options,
 * and fixed strings for speed, frame size, anti-flicker and related choices.
 */
using System.Collections.Generic;

namespace LensControlService.Utilities;

public static class CameraTrackingMode
{
    public static string GetTrackingModeForLibrary(string key)
    {
        // Unmapped keys come back unchanged, so "group" gives "Group Framing" while "Group
        // Framing" passes through as itself; a null key throws ArgumentNullException from the
        // dictionary lookup.
        return TrackingModeMapUiToCameraValues.TryGetValue(key, out var value) ? value : key;
    }
    /// <summary>
    /// Two camera values share the UI value "gallery", so a round trip turns "People Framing" into
    /// "Gallery".
    /// </summary>
    public static readonly Dictionary<string, string> TrackingModeMapCameraToUiValues = new()
            {
                { "Off", "off" },
                { "Group Framing", "group" },
                { "Speaker Framing", "speaker" },
                { "People Framing", "gallery" },
                { "Conversation", "conversation" },
                { "Presenter", "presenter" },
                { "Gallery", "gallery" }
            };

    /// <summary>
    /// Not quite the inverse of the map above: "gallery" becomes "Gallery" only. Keys are
    /// case-sensitive.
    /// </summary>
    public static readonly Dictionary<string, string> TrackingModeMapUiToCameraValues = new()
    {
        { "off", "Off" },
        { "group", "Group Framing" },
        { "speaker", "Speaker Framing" },
        { "gallery", "Gallery" },
        { "conversation", "Conversation" },
        { "presenter", "Presenter" },
    };
}

public static class CameraMovementOptions
{
    public static readonly string[] CameraMovemementOptionsOnCloudUi = { "cut", "auto pan" };
    /// <summary>
    /// Differs from the cloud array in casing and has a third entry, "default", with no counterpart
    /// there.
    /// </summary>
    public static readonly string[] CameraMovemementOptionsInClockwork = { "Cut", "Auto Pan", "default"};
}

public static class TrackingSpeedOptions
{
    public static readonly string Slow = "slow";
    public static readonly string Normal = "normal";
    public static readonly string Fast = "fast";
}

public static class FrameSizeOptions
{
    public static readonly string Tight = "tight";
    public static readonly string Medium = "medium";
    public static readonly string Wide = "wide";
}

public static class AntiFlickerOptions
{
    public static readonly string[] AntiFlickerOptionValuesForCloud= new[] { "1", "2", "1" };

    public static readonly string AF50Hz = "50Hz";
    public static readonly string AF60Hz = "60Hz";
}
