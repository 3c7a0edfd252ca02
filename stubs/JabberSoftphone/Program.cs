// Stand-in for the Jabber softphone and its call-control connector, because Jabber cannot be had here. It runs as the
// process "CiscoJabber" (the name the app's process watcher looks for), connects to the app's pipe plt_jabber_pipe
// (reconnecting while the app or its plugin is away), asks for the active device, and keeps one call:
//   stdin: incoming | outgoing | answer | end | reject | mute | unmute | hold | resume | select <device name> | quit
//   from the app: AcceptCall answers the ringing call, TerminateCall ends it, RejectCall rejects it, HoldCall,
//   ResumeCall, MuteOn and MuteOff change it; each change is reported back, as Jabber does.
// Every message in either direction is printed.
using System.IO.Pipes;
using System.Runtime.InteropServices;
using CallControl.Plugin.Jabber;

var softphone = new Softphone();
_ = Task.Run(softphone.RunPipeAsync);
Console.WriteLine("Jabber stand-in: incoming | outgoing | answer | end | reject | mute | unmute | hold | resume | select <name> | quit");
while (Console.ReadLine() is { } line && line.Trim() != "quit")
{
    softphone.Command(line.Trim());
}

sealed class Softphone
{
    private readonly object callLock = new();
    private NamedPipeClientStream? pipe;
    private uint nextCallId = 1;
    private uint callId;
    private bool ringing;
    private bool muted;

    public async Task RunPipeAsync()
    {
        var size = Marshal.SizeOf<JabberMessage>();
        while (true)
        {
            var client = new NamedPipeClientStream(".", "plt_jabber_pipe", PipeDirection.InOut,
                PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
            try
            {
                await client.ConnectAsync(1000);
                pipe = client;
                Console.WriteLine("connected to the call-control app");
                Send(MessageType.DeviceEvent, JabberCallState.DeviceChanged, DeviceState.GetActiveDevice);
                var frame = new byte[size];
                while (true)
                {
                    await client.ReadExactlyAsync(frame);
                    Receive(JabberUtils.DeserializeJabberMessage(frame));
                }
            }
            catch (Exception exception) when (exception is TimeoutException or IOException)
            {
                if (pipe != null)
                {
                    Console.WriteLine("disconnected from the call-control app");
                }
                pipe = null;
                await client.DisposeAsync();
                await Task.Delay(1000);
            }
        }
    }

    public void Command(string line)
    {
        lock (callLock)
        {
            switch (line.Split(' ', 2)[0])
            {
                case "incoming":
                    callId = nextCallId++;
                    ringing = true;
                    muted = false;
                    Send(MessageType.CallEvent, JabberCallState.IncomingCall);
                    break;
                case "outgoing":
                    callId = nextCallId++;
                    ringing = false;
                    muted = false;
                    Send(MessageType.CallEvent, JabberCallState.OutgoingCall);
                    break;
                case "answer": Answer(); break;
                case "end": End(JabberCallState.TerminateCall); break;
                case "reject": End(JabberCallState.RejectCall); break;
                case "mute": Mute(true); break;
                case "unmute": Mute(false); break;
                case "hold": Send(MessageType.CallEvent, JabberCallState.HoldCall); break;
                case "resume": Send(MessageType.CallEvent, JabberCallState.ResumeCall); break;
                case "select" when line.Length > 7:
                    Send(MessageType.DeviceEvent, JabberCallState.DeviceChanged, DeviceState.SetActiveDevice, line[7..]);
                    break;
                default:
                    Console.WriteLine($"unknown command: {line}");
                    break;
            }
        }
    }

    private void Receive(JabberMessage message)
    {
        Console.WriteLine($"app -> jabber: {message.msgId} {(message.msgId == MessageType.CallEvent ? message.state : message.device)}" +
                          $" call {message.id} device \"{message.name}\" path \"{message.devicePath}\"");
        if (message.msgId != MessageType.CallEvent)
        {
            return;
        }

        lock (callLock)
        {
            switch (message.state)
            {
                case JabberCallState.AcceptCall: Answer(); break;
                case JabberCallState.TerminateCall: End(JabberCallState.TerminateCall); break;
                case JabberCallState.RejectCall: End(JabberCallState.RejectCall); break;
                case JabberCallState.HoldCall or JabberCallState.ResumeCall when callId != 0: Send(MessageType.CallEvent, message.state); break;
                case JabberCallState.MuteOn: Mute(true); break;
                case JabberCallState.MuteOff: Mute(false); break;
            }
        }
    }

    private void Answer()
    {
        if (callId == 0 || !ringing)
        {
            Console.WriteLine("no ringing call");
            return;
        }
        ringing = false;
        Send(MessageType.CallEvent, JabberCallState.AnsweredCall);
    }

    private void End(JabberCallState how)
    {
        if (callId == 0)
        {
            Console.WriteLine("no call");
            return;
        }
        Send(MessageType.CallEvent, how);
        callId = 0;
        ringing = false;
        muted = false;
    }

    private void Mute(bool mute)
    {
        if (callId == 0 || ringing || muted == mute)
        {
            return;
        }
        muted = mute;
        Send(MessageType.CallEvent, mute ? JabberCallState.MuteOn : JabberCallState.MuteOff);
    }

    private void Send(MessageType type, JabberCallState state, DeviceState device = DeviceState.DeviceAdded, string name = "")
    {
        var message = new JabberMessage
        {
            msgId = type,
            state = state,
            device = device,
            id = type == MessageType.CallEvent ? callId : 0,
            devicePath = string.Empty,
            name = name,
            number = string.Empty,
            option = new byte[64],
            value = new byte[64],
            pid = (uint)Environment.ProcessId,
        };
        Console.WriteLine($"jabber -> app: {type} {(type == MessageType.CallEvent ? state : device)} call {message.id}");
        try
        {
            var current = pipe;
            if (current == null)
            {
                Console.WriteLine("(not connected: not sent)");
                return;
            }
            current.Write(JabberUtils.SerializeJabberMessage(message));
            current.Flush();
        }
        catch (IOException exception)
        {
            Console.WriteLine($"(send failed: {exception.Message})");
        }
    }
}
