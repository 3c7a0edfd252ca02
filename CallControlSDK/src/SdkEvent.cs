/*
 * Event codes given to EventHandlerDelegate callbacks, numbered 0 through 11, with Invalid at 255.
 */
namespace CallControlSDK;

public enum SdkEvent
{
    Answer,
    Terminate,
    Reject,
    Hold,
    Resume,
    Redial,
    Flash,
    Mute,
    Unmute,
    Disconnect,
    ConnectSuccess,
    ConnectFailed,
    Invalid = 255
}
