/*
 * Call states sent by value to set_call_state, numbered 0 through 6 in declaration order.
 */
namespace CallControlSDK;

public enum CallState
{
    Idle,
    Incoming,
    Outgoing,
    Active,
    ActiveAndIncoming,
    ActiveAndHeld,
    Held,
}
