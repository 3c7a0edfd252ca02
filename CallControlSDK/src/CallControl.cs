/*
 * Exposes a native call-control library to .NET by pairing each imported native function with a
 * public static wrapper. Each wrapper passes its argument straight through and reports success
 * only when the native byte result equals 1. No managed state is kept, so any required call order,
 * such as connecting before setting call state, is up to the native side.
 */
using System.Runtime.InteropServices;

namespace CallControlSDK;

public static partial class CallControl
{
    /// <summary>
    /// The runtime resolves this bare name with its platform prefix and suffix during native
    /// library probing.
    /// </summary>
    const string LIB_NAME = "call_control_internal_sdk";

    /// <summary>
    /// Utf8 marshalling sends the serial number as a null-terminated UTF-8 string; the other
    /// imports take no strings.
    /// </summary>
    [LibraryImport(LIB_NAME, StringMarshalling = StringMarshalling.Utf8)]
    private static partial byte connect_headset(string serialNumber);

    [LibraryImport(LIB_NAME, StringMarshalling = StringMarshalling.Utf8)]
    private static partial byte disconnect_headset();

    /// <summary>
    /// If the native side keeps this callback, the caller must keep the delegate referenced, since
    /// the native function pointer alone does not stop it from being collected.
    /// </summary>
    [LibraryImport(LIB_NAME, StringMarshalling = StringMarshalling.Utf8)]
    private static partial byte register_event_handler(EventHandlerDelegate eventHandler);

    [LibraryImport(LIB_NAME, StringMarshalling = StringMarshalling.Utf8)]
    private static partial byte set_call_state(CallState callState);

    /// <summary>
    /// UnmanagedType.Bool sends the flag as a 4-byte integer, 0 or 1.
    /// </summary>
    [LibraryImport(LIB_NAME, StringMarshalling = StringMarshalling.Utf8)]
    private static partial byte set_mute_state([MarshalAs(UnmanagedType.Bool)] bool muteState);

    [LibraryImport(LIB_NAME, StringMarshalling = StringMarshalling.Utf8)]
    private static partial byte register_internal_event_handler(InternalEventHandlerDelegate eventHandler);

    [LibraryImport(LIB_NAME, StringMarshalling = StringMarshalling.Utf8)]
    private static partial byte send_internal_command(InternalCommand internalCommand);

    public static bool ConnectHeadset(string serialNumber)
    {
        // Any native result other than 1, including 0, yields false.
        return connect_headset(serialNumber) == 1;
    }
    
    public static bool DisconnectHeadset()
    {
        return disconnect_headset() == 1;
    }
    
    public static bool RegisterEventHandler(EventHandlerDelegate eventHandler)
    {
        return register_event_handler(eventHandler) == 1;
    }
    
    public static bool SetCallState(CallState callState)
    {
        return set_call_state(callState) == 1;
    }
    
    public static bool SetMuteState(bool muteState)
    {
        return set_mute_state(muteState) == 1;
    }

    public static bool RegisterInternalEventHandler(InternalEventHandlerDelegate eventHandler)
    {
        return register_internal_event_handler(eventHandler) == 1;
    }

    public static bool SendInternalCommand(InternalCommand command)
    {
        return send_internal_command(command) == 1;
    }
}
