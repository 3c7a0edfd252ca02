/*
 * Enums shared across call control. Explicit numbers keep each stored or exchanged integer's
 * meaning even if members are reordered.
 */
namespace CallControl.CallControlProvider;

public enum CallMode
{
    SingleCall = 0,
    MultiCall = 1
}

public enum CallState
{
    /// <summary>
    /// Unknown is zero, which is the value of a default CallState.
    /// </summary>
    Unknown = 0,
    Ended = 1,
    OnHold = 2,
    OnHoldOthersHeld = 3,
    Active = 4,
    Incoming = 5,
    ActiveAndIncoming = 6,
    ActiveOthersHeld = 7,
    Outgoing = 8
}

public enum CallType
{
    IncomingCall = 0,
    OutgoingCall = 1
}

/// <summary>
/// Call media type
/// </summary>
public enum CallMedia
{
    /// <summary>
    /// None is zero, so an unset CallMedia reads as no media.
    /// </summary>
    None = 0,
    Audio = 1,
    Video = 2
}

public enum CallRejectReason
{
    UserIgnored = 0,
    TimedOut = 1,
    OtherIncomingCall = 2,
    EmergencyCallExists = 3,
    InvalidCallState = 4,
}

public enum EventType
{
    Call
}
