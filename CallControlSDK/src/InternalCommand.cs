/*
 * Commands passed to send_internal_command, numbered from 0 upward, with Invalid fixed at 255.
 */
namespace CallControlSDK;

public enum InternalCommand
{
    ExclusiveInc,
    ExclusiveDec,
    ExclusiveClear,
    MocHookOff,
    MocHookOn,
    MocFlash,
    Hid2Reject,
    Invalid = 255
}
