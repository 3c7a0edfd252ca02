/*
 * Checks CallManager's rules for handing calls to the headset, without the app or a real headset.
 * The test class itself is the softphone request listener, so each request the manager sends
 * becomes a string in requests. RecordingController logs every headset state it is told, and
 * Provider builds real VoipCall objects over it. The manager's events are collected in callEvents
 * and inCall. Each test drives the manager with the plugin callbacks a softphone would trigger,
 * then asserts on those lists.
 */
using CallControl.CallControlProvider;
using CallControl.Plugins;
using LensControlService.Utilities;
using Microsoft.Extensions.Logging.Abstractions;
using AppCallManager = CallControl.CallControlApp.CallManager;

namespace CallControl.Tests;

/// <summary>
/// CallManager over VoipCall, with a headset controller that records what it is told.
/// </summary>
public class CallManagerRulesTests : ISoftphoneRequestDispatcher
{
    private static readonly Guid Plugin = PluginGuid.JABBER;
    private readonly RecordingController headset = new();
    private readonly Provider usb;
    private readonly AppCallManager manager;
    private readonly List<CallInfo> callEvents = [];
    private readonly List<bool> inCall = [];
    private readonly List<string> requests = [];

    public CallManagerRulesTests()
    {
        // Provider creates the VoipCalls and hands each one the recording controller, so the
        // headset states come from the calls themselves.
        usb = new Provider(headset);
        manager = new AppCallManager(null!, usb, NullLoggerFactory.Instance);
        manager.CallControlEvent += callEvents.Add;
        manager.InCallStateChanged += inCall.Add;
        // Registering this class makes headset buttons arrive as the Send*Request calls recorded
        // at the end of the class.
        manager.RegisterSoftphoneRequestListener(this);
        // Only plugins given an active device drive the headset. Here that is the Jabber plugin
        // alone, and tests add others where needed.
        manager.SetActiveDevice(Plugin, new UsbDevice());
    }

    [Fact]
    public void OneCallRingsIsAcceptedHeldMutedAndEnded()
    {
        var call = Guid.NewGuid();
        manager.OnIncomingCall(Plugin, call, "", "", null!, "", null!);
        // Ringing alone does not count as in call; inCall first changes when the call is accepted.
        Assert.Empty(inCall);
        manager.OnCallAccepted(Plugin, call);
        manager.OnCallHeld(Plugin, call);
        manager.OnCallUnHeld(Plugin, call);
        manager.OnCallMuted(Plugin, call, true);
        manager.OnCallEnded(Plugin, call);

        // Every state change reaches the headset in order, but only connecting and disconnecting
        // raise call events.
        Assert.Equal(["Incoming", "Active", "Held", "Active", "Muted", "Idle"], headset.Calls);
        Assert.Equal([true, false], inCall);
        Assert.Equal([(CallStateName.Active, call.ToString()), (CallStateName.Disconnected, call.ToString())],
            callEvents.Select(e => (e.StateName, e.Id)));
    }

    [Fact]
    public void SecondCallHoldsTheFirstAndEndingItGivesTheHeadsetBackToTheFirst()
    {
        // Three outgoing calls in a row: each new one becomes current and the one before it is
        // held.
        manager.OnOutgoingCall(Plugin, Guid.NewGuid(), "");
        var second = Guid.NewGuid();
        manager.OnOutgoingCall(Plugin, second, "");
        manager.OnOutgoingCall(Plugin, Guid.NewGuid(), "");
        // Only the current call drives the headset; the calls behind it are held without telling it.
        Assert.Equal(["Active", "ActiveAndHeld", "ActiveAndHeld"], headset.Calls);

        headset.Calls.Clear();
        // Guid.Empty ends the current call, the third. The headset goes Idle and then moves to
        // OnHoldOthersHeld. The next answer resumes the second call, the one most recently put
        // behind the third.
        manager.SetCallEnded(Guid.Empty);
        Assert.Equal(["Idle", $"Transition {CallState.OnHoldOthersHeld}"], headset.Calls);
        headset.RaiseAnswer();
        Assert.Equal([$"answer {second}"], requests);
        // Calls remain, so the manager stays in call and raises no false.
        Assert.Equal([true], inCall);
    }

    [Fact]
    public void RingingSecondCallAcceptedOrDeclinedBecomesAGhostCall()
    {
        var first = Guid.NewGuid();
        manager.OnIncomingCall(Plugin, first, "", "", null!, "", null!);
        manager.OnCallAccepted(Plugin, first);
        var second = Guid.NewGuid();
        manager.OnIncomingCall(Plugin, second, "", "", null!, "", null!);
        // A second call ringing over an active one shows both on the headset.
        Assert.Equal("ActiveAndIncoming", headset.Calls.Last());

        headset.Calls.Clear();
        // Accepted-or-declined resets the headset to Idle, moves it to Active and then shows a
        // held call. The provider creates a call named Ghost Call, and the answer button then
        // targets the second call's id.
        manager.OnCallAcceptedOrDeclined(Plugin, second);
        Assert.Equal(["Idle", $"Transition {CallState.Active}", "ActiveAndHeld"], headset.Calls);
        Assert.Equal("Ghost Call", usb.Created.Last().ContactName);
        headset.RaiseAnswer();
        Assert.Equal([$"answer {second}"], requests);
    }

    [Fact]
    public void EndedCallRecreatedAsOutgoingKeepsItsIdAndStartTime()
    {
        var call = Guid.NewGuid();
        manager.OnIncomingCall(Plugin, call, "", "", null!, "", null!);
        manager.OnCallAccepted(Plugin, call);
        // The sleep gives the call a measurable age, so the duration check below can show that the
        // start time survived.
        Thread.Sleep(50);
        // Here too Guid.Empty selects the current call, which is ended and recreated as outgoing.
        // Its later end reports the original id, the Outgoing direction and a duration of at least
        // 50 ms.
        manager.OnEndCallAndCreateOutgoingCall(Plugin, Guid.Empty, "");
        manager.OnCallEnded(Plugin, Guid.Empty);

        var ended = callEvents.Last();
        Assert.Equal((CallStateName.Disconnected, call.ToString(), CallDirection.Outgoing), (ended.StateName, ended.Id, ended.Direction));
        Assert.True(ended.DurationMilliseconds >= 50);
        // Recreating the call does not leave the in-call state, so only one true and one false are
        // raised.
        Assert.Equal([true, false], inCall);
    }

    [Fact]
    public void EndedCallsAndPluginsWithoutADeviceGetNoHeadset()
    {
        var call = Guid.NewGuid();
        manager.OnOutgoingCall(Plugin, call, "");
        manager.OnCallEnded(Plugin, call);
        // Once a call has ended, the headset's buttons no longer act on it.
        headset.RaiseAnswer();
        Assert.Empty(requests);

        // A call from a plugin with no active device never reaches the headset. Neither does a
        // Jabber call after its device is reset, and that reset disconnects the provider's device
        // once.
        manager.OnIncomingCall(PluginGuid.ZOOM, Guid.NewGuid(), "", "", null!, "", null!);
        manager.OnActiveDeviceReset(Plugin, new UsbDevice());
        manager.OnIncomingCall(Plugin, Guid.NewGuid(), "", "", null!, "", null!);
        Assert.Equal(["Active", "Idle"], headset.Calls);
        Assert.Equal(1, usb.Disconnects);
    }

    [Fact]
    public void APluginsResetOrEndOfAllCallsEndsOnlyItsOwnCalls()
    {
        // Both plugins have a device here, so their calls share the headset.
        manager.SetActiveDevice(PluginGuid.ZOOM, new UsbDevice());
        manager.OnOutgoingCall(Plugin, Guid.NewGuid(), "");
        var zoom = Guid.NewGuid();
        manager.OnIncomingCall(PluginGuid.ZOOM, zoom, "", "", null!, "", null!);
        // Ending all of the Jabber plugin's calls leaves the other plugin's call in place.
        manager.OnPluginEndAllCalls(Plugin);
        manager.OnOutgoingCall(Plugin, Guid.NewGuid(), "");
        var secondZoom = Guid.NewGuid();
        manager.OnIncomingCall(PluginGuid.ZOOM, secondZoom, "", "", null!, "", null!);
        // Resetting the Jabber plugin's device drops its new call, so the other plugin's second
        // ringing call is current.
        manager.OnActiveDeviceReset(Plugin, new UsbDevice());

        headset.RaiseAnswer();
        Assert.Equal([$"answer {secondZoom}"], requests);
        manager.OnCallEnded(PluginGuid.ZOOM, secondZoom);
        headset.RaiseAnswer();
        // Once the second call ends, the other plugin's first call takes the headset again.
        Assert.Equal($"answer {zoom}", requests.Last());
        // Some call exists throughout, so in-call turns true once and never false.
        Assert.Equal([true], inCall);
    }

    /// <summary>
    /// Each request is recorded with its kind and call id, or its mute flag, so tests can compare
    /// whole sequences.
    /// </summary>
    public void SendSetMuteRequest(Guid pluginId, bool isMuted) => requests.Add($"mute {isMuted}");
    public void SendAnswerCallRequest(Guid pluginId, Guid callId) => requests.Add($"answer {callId}");
    public void SendEndCallRequest(Guid pluginId, Guid callId) => requests.Add($"end {callId}");
    public void SendHoldCallRequest(Guid pluginId, Guid callId) => requests.Add($"hold {callId}");
    public void SendFlashRequest(Guid pluginId, Guid callId) => requests.Add($"flash {callId}");
    public void SendResumeCallRequest(Guid pluginId, Guid callId) => requests.Add($"resume {callId}");
    public void SendRejectCallRequest(Guid pluginId, Guid callId) => requests.Add($"reject {callId}");

    /// <summary>
    /// Creates VoipCalls over the shared controller and keeps them in Created, so tests can inspect
    /// them, for example the ghost call's contact name.
    /// </summary>
    private sealed class Provider(ICallController controller) : ICallControlProvider
    {
        public List<ICall> Created { get; } = [];
        public int Disconnects { get; private set; }

        public ICall CreateIncomingCall(Guid pluginId, Guid callId, string contactName, string contactNumber, Uri contactImage, string callDetails, Uri ringtone) =>
            Add(new VoipCall(controller, pluginId, callId, contactName, CallType.IncomingCall, NullLogger<VoipCall>.Instance));

        public ICall CreateOutgoingCall(Guid pluginId, Guid callId, string contactName) =>
            Add(new VoipCall(controller, pluginId, callId, contactName, CallType.OutgoingCall, NullLogger<VoipCall>.Instance));

        /// <summary>
        /// Any mute change, on or off, is logged as Muted on the controller.
        /// </summary>
        public void SetCallMuted(bool isMute) => controller.Muted();
        public void ConnectActiveDevice(IDevice device) { }
        /// <summary>
        /// Counted so tests can check that resetting a plugin's device disconnects it.
        /// </summary>
        public void DisconnectActiveDevice() => Disconnects++;

        private ICall Add(ICall call)
        {
            Created.Add(call);
            return call;
        }
    }
}

/// <summary>
/// Logs each state the calls set, either as its method name or as Transition with the state, so
/// tests can compare the exact sequence. RaiseAnswer stands in for pressing the headset's answer
/// button.
/// </summary>
public sealed class RecordingController : ICallController
{
    public List<string> Calls { get; } = [];
    public event Action? Answer;
    public event Action? Terminate;
    public event Action? Reject;
    public event Action? Hold;
    public event Action? Resume;
    public event Action? Redial;
    public event Action? Flash;
    public event Action? Mute;
    public event Action? Unmute;
    public event Action<CallControlSDK.InternalEvent>? InternalEventReceived;

    public void RaiseAnswer() => Answer?.Invoke();
    public void Idle() => Calls.Add("Idle");
    public void Incoming() => Calls.Add("Incoming");
    public void Outgoing() => Calls.Add("Outgoing");
    public void Active() => Calls.Add("Active");
    public void ActiveAndIncoming() => Calls.Add("ActiveAndIncoming");
    public void ActiveAndHeld() => Calls.Add("ActiveAndHeld");
    public void Held() => Calls.Add("Held");
    public void Muted() => Calls.Add("Muted");
    public void Unmuted() => Calls.Add("Unmuted");
    public void MakeTransitionToState(CallState state) => Calls.Add($"Transition {state}");
    public void Dispose() { }
}

/// <summary>
/// An active device with fixed values: a USB connection, no audio sessions, and SetMuted always
/// reporting success.
/// </summary>
public sealed class UsbDevice : IDevice
{
    public IEnumerable<IDeviceAudioSession> Sessions => [];
    public string GetId() => "usb-endpoint";
    public string GetBtMacAddress() => "";
    public string GetFriendlyName() => "Microphone (Headset)";
    public string GetDeviceInterfaceFriendlyName() => "Headset";
    public bool SetMuted(bool isMuted) => true;
    public void SetActivated(IActiveDeviceListener listener) { }
    public void SetDeactivated() { }
    public DeviceConnectionType GetConnectionType() => DeviceConnectionType.Usb;
    public string GetDeviceSerialNumber() => "SN1";
    public void SetDeviceSerialNumber(string serialNumber) { }
    public void VolumeUp() { }
    public void VolumeDown() { }
    public string GetDeviceBluetoothAddress() => "";
    public void SetDeviceBluetoothAddress(string bluetoothAddress) { }
    public void SetSdkAttachedDeviceName(string sdkAttachedDeviceName) { }
    public string GetSdkAttachedDeviceName() => "Headset";
    public void SetDeviceSystemPath(string systemPath) { }
    public string GetDeviceSystemPath() => "";
}
