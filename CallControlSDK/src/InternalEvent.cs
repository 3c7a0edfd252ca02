/*
 * Internal event codes delivered to InternalEventHandlerDelegate, whose numeric values must match
 * what the native layer sends.
 */
namespace CallControlSDK;

public enum InternalEvent
{
    ExclusiveEnabled,
    ExclusiveDisabled,
    MirrorHookOff,
    MirrorHookOn,
    MirrorRingOn,
    MirrorRingOff,
    MirrorHoldOn,
    MirrorHoldOff,
    MirrorMuteOn,
    MirrorMuteOff,
    HID2TalkBtn,
    /// <summary>
    /// Setting 12 explicitly leaves 11 unused, so HID2VolumeDown becomes 13.
    /// </summary>
    HID2VolumeUp = 12,
    HID2VolumeDown,
    Invalid = 255
}
