using System.Linq;

namespace DisplayManagerCore;

/// <summary>
///     Event arguments for handling callbacks from client applications.
/// </summary>
public class CallbackEvent
{
    public CallBackCommand Command { get; set; }
    public string DeviceId { get; set; }
    /// <summary>
    /// Typed as object, so any value is carried through unchanged.
    /// </summary>
    public object FirmwareVersion { get; set; }
    public bool Success { get; set; }
    public DisplayInfo DisplayInfo { get; set; }
    public DisplaySetting DisplaySetting { get; set; }
}
