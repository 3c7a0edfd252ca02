using System.Runtime.InteropServices;

namespace CallControl.Plugin.Jabber
{
    /// <summary>
    /// One message of the Jabber connector's pipe protocol. The pipe carries the marshalled struct as it is, one
    /// fixed-size frame per message, so field order, string sizes and enum values are the wire contract shared with
    /// the connector side.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct JabberMessage
    {
        public MessageType msgId;
        public JabberCallState state;
        public DeviceState device;
        public uint id;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string devicePath;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string name;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string number;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public byte[] option;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public byte[] value;

        public uint pid;
    }

    public enum MessageType
    {
        CallEvent,
        DeviceEvent,
    }

    public enum JabberCallState
    {
        IncomingCall,
        OutgoingCall,
        RejectCall,
        TerminateCall,
        AnsweredCall,
        AcceptCall,
        MuteOn,
        MuteOff,
        HoldCall,
        ResumeCall,
        DeviceChanged,
    }

    /// <summary>
    /// The device part of a Jabber message, not the service's device state.
    /// </summary>
    public enum DeviceState
    {
        DeviceAdded,
        GetActiveDevice,
        SetActiveDevice,
    }
}
