/*
 * Mutable record of one call's state for a plugin: ID string, direction, duration, line type,
 * state and user action, with Type defaulting to "Call".
 */
using LensControlService.Utilities;

namespace CallControl.CallControlProvider;

public class CallInfo
{
    public Guid PluginGuid { get; set; } = Guid.Empty;
    public string Id { get; set; } = String.Empty;
    public string Type { get; set; } = "Call";
    public CallDirection Direction { get; set; }
    /// <summary>
    /// Milliseconds in an int, so the largest duration it holds is about 24.8 days (2,147,483,647
    /// ms).
    /// </summary>
    public int DurationMilliseconds { get; set; } = 0;
    public CallLineType LineType { get; set; }
    public CallStateName StateName { get; set; }
    public CallUserAction UserAction { get; set; }
}
