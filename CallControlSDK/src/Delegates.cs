/*
 * Callback signatures through which the native layer reports SDK and internal events as enum
 * values.
 */
namespace CallControlSDK;

public delegate void EventHandlerDelegate(SdkEvent sdkEvent);
public delegate void InternalEventHandlerDelegate(InternalEvent internalEvent);
