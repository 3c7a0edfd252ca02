/*
 * Commands sent to Teams and events received from it through ITeamsApi. TeamsEvent ends with
 * Unknown.
 */
namespace CallControl.Softphones;

public enum TeamsCommand
{
    ExclusiveInc,
    ExclusiveDec,
    ExclusiveClear,
    HookOff,
    HookOn,
    Flash,
    Reject,
}

public enum TeamsEvent
{
    ExclusiveOn,
    ExclusiveOff,
    HookOff,
    HookOn,
    RingOn,
    RingOff,
    HoldOn,
    HoldOff,
    MuteOn,
    MuteOff,
    Unknown,
}
