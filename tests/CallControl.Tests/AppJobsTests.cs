using System.Runtime.InteropServices;
using CallControl.CallControlApp;
using CallControl.LcsDevices;
using CallControl.Plugin.Jabber;
using CallControl.Plugins;
using CallControl.Softphones;
using LensControlService.JsonMessageClient;
using LensControlService.LensServiceApi.Messages;
using LensControlService.LensServiceApi.Messages.Api;
using LensControlService.Utilities;
using LensControlService.Utilities.Messaging;
using NAudio.CoreAudioApi;
using ApiDeviceState = LensControlService.LensServiceApi.Messages.DeviceState;
using JabberDevice = CallControl.Plugin.Jabber.DeviceState;

namespace CallControl.Tests;

/// <summary>
/// The app as Program composes it, with the service's side in memory, a process named as Jabber, the Jabber pipe
/// spoken by the test, and the headset SDK's and Core Audio's stand-ins.
/// </summary>
public sealed class RunningApp : IDisposable
{
    /// <summary>
    /// The one supported headset the tests deliver. Tests derive unsupported or offline variants
    /// from it with a with-expression. Call events report its Path, not its DeviceId, as the device
    /// id.
    /// </summary>
    public static readonly Device Headset = new()
    {
        DeviceId = "usb-headset-1", Path = "usb/headset/1", State = ApiDeviceState.Online, Attached = true,
        ProductName = "H20", SystemName = "Valnenex Headset H20", SerialNumber = "H20A0000123", Vid = "047F", Pid = "430B",
        ConnectionDetails = [new ConnectionDetails { Type = DeviceConnection.Usb }],
    };

    private static readonly string sdkDirectory = Path.Combine(Path.GetTempPath(), $"callcontrol-tests-{Environment.ProcessId}");
    private System.Diagnostics.Process? jabberProcess;

    /// <summary>
    /// Imported so the variable reaches the native environment, which
    /// Environment.SetEnvironmentVariable does not change on Unix.
    /// </summary>
    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);

    static RunningApp()
    {
        // The headset SDK stand-in reads the native environment.
        Directory.CreateDirectory(sdkDirectory);
        // Overwrite flag 1 replaces any inherited value. The managed call below makes the same
        // value visible to .NET code in this process.
        setenv("CALL_CONTROL_SDK_DIR", sdkDirectory, 1);
        Environment.SetEnvironmentVariable("CALL_CONTROL_SDK_DIR", sdkDirectory);
    }

    public RunningApp()
    {
        // The AddSingleton after AddCallControlApp wins when resolved, so the app talks to Service
        // instead of a real connection. Service is already set here because property initializers
        // run before the constructor body.
        var services = new ServiceCollection().AddLogging().AddCallControlApp();
        services.AddSingleton<IMessageClient<JsonMessage>>(Service);
        Services = services.BuildServiceProvider();
        // Resolving the context constructs it and its dependencies before Connect runs. Handlers
        // it registers and subscribers to Connected are therefore in place when the fake raises
        // that event, which it does only once.
        Services.GetRequiredService<CallControlContextBase>();
        Service.Connect();
    }

    public FakeMessageClient Service { get; } = new();
    public ServiceProvider Services { get; }

    /// <summary>
    /// The app knows the headset, Jabber runs and is connected to its plugin, and the headset is Jabber's device.
    /// </summary>
    public static RunningApp WithJabberOnHeadset(out JabberPipeClient jabber)
    {
        var app = new RunningApp();
        // Delivered first, so the app knows the headset before Jabber asks for its device.
        app.Service.Deliver(new DeviceList { Devices = [Headset] });
        app.StartJabberProcess();
        // Waits until the app reports the Jabber plugin connected, which needs the process watcher
        // to have seen the process; only then can the pipe be opened.
        app.Service.WaitFor<SoftphoneStatus>(s => s.Connected);
        jabber = new JabberPipeClient();
        jabber.Send(MessageType.DeviceEvent, JabberCallState.DeviceChanged, JabberDevice.GetActiveDevice);
        Assert.Equal(JabberDevice.DeviceAdded, jabber.Expect(JabberCallState.DeviceChanged).device);
        Wait.For(() => app.HeadsetState("connected") == "1" && app.HeadsetState("exclusive") == "1", "the headset");
        return app;
    }

    public void StartJabberProcess()
    {
        // Any program started under the name Jabber runs as is what the process watcher looks for.
        var program = Path.Combine(sdkDirectory, "CiscoJabber");
        // Copied only once per test run, since the directory outlives each RunningApp; later
        // starts reuse the file.
        if (!File.Exists(program))
        {
            File.Copy("/bin/sleep", program);
        }
        // The argument to sleep bounds the process to 120 seconds if a test never stops it.
        jabberProcess = System.Diagnostics.Process.Start(program, "120");
    }

    public void StopJabberProcess()
    {
        // Kill is followed by WaitForExit, so the process is gone before the caller waits on the
        // app's reaction. Both steps do nothing if no process was started.
        jabberProcess?.Kill();
        jabberProcess?.WaitForExit();
        jabberProcess = null;
    }

    public string HeadsetState(string key) =>
        File.Exists(Path.Combine(sdkDirectory, "state"))
            ? File.ReadAllLines(Path.Combine(sdkDirectory, "state")).FirstOrDefault(l => l.StartsWith(key + "="))?[(key.Length + 1)..] ?? ""
            : "";

    /// <summary>
    /// Each press is one line appended to the buttons file, so presses queue in order.
    /// </summary>
    public void Press(string button) => File.AppendAllText(Path.Combine(sdkDirectory, "buttons"), button + "\n");

    public void Dispose()
    {
        // Unloading the plugin frees the Jabber pipe and disconnects the headset for the next test.
        Services.GetRequiredService<ISoftphonePluginManager>().EnablePlugin(PluginGuid.JABBER, false);
        // Stops the process after the plugin is unloaded and before the context stops. The
        // provider is disposed last, which disposes the disposable singletons it created.
        StopJabberProcess();
        Services.GetRequiredService<CallControlContextBase>().Stop();
        Services.Dispose();
    }
}

public class AppJobsTests
{
    [Fact]
    public void RegistersWithTheServiceReportsJabberAndKeepsSupportedHeadsets()
    {
        using var app = new RunningApp();
        // The app registers itself unprompted; its name starts with the app name and it subscribes
        // to device lists.
        var register = app.Service.WaitFor<RegisterClient>();
        Assert.StartsWith($"{Program.AppName}_", register.Name);
        Assert.Contains(nameof(DeviceList), register.Subscriptions);

        // Confirming registration makes the app request devices, register its one supported
        // softphone and report that softphone enabled but not connected, since no Jabber process
        // runs yet.
        app.Service.Deliver(new ClientRegistered { ServiceProductName = "Lens", ServiceVersion = "1.0" });
        app.Service.WaitFor<GetDeviceList>();
        var softphones = app.Service.WaitFor<RegisterSoftphones>();
        Assert.Equal((PluginGuid.JABBER.ToString(), PluginName.JABBER), softphones.Softphones.Select(s => (s.Id, s.DisplayName)).Single());
        var status = app.Service.WaitFor<SoftphoneStatus>();
        Assert.True(status.Enabled);
        Assert.False(status.Connected);

        // Of these three entries only the original headset may be kept. The variant with another
        // Pid and the offline one must be dropped, as the repository check below requires.
        app.Service.Deliver(new DeviceList
        {
            Devices = [RunningApp.Headset, RunningApp.Headset with { DeviceId = "camera", Pid = "92B2" },
                       RunningApp.Headset with { DeviceId = "offline", State = ApiDeviceState.Offline }],
        });
        Assert.Equal("usb-headset-1", app.Services.GetRequiredService<ILcsDeviceRepository>().GetDevices().Single().DeviceId);
    }

    [Fact]
    public void JabberProcessLoadsAndUnloadsItsPlugin()
    {
        using var app = new RunningApp();
        app.StartJabberProcess();
        app.Service.WaitFor<SoftphoneStatus>(s => s.Connected && s.Id == PluginGuid.JABBER.ToString());
        using var jabber = new JabberPipeClient();

        // Clearing Sent makes the status wait below match only a report sent after the process
        // stops, not an earlier disconnected one.
        app.Service.Sent.Clear();
        app.StopJabberProcess();
        app.Service.WaitFor<SoftphoneStatus>(s => !s.Connected);
        // Unloading the plugin closes its pipe end, which ends the client's read loop and
        // completes Received.
        Wait.For(() => jabber.Received.IsCompleted, "the pipe to close");
        Assert.Empty(app.Services.GetRequiredService<ISoftphonePluginManager>().GetPluginList());
    }

    [Fact]
    public void JabberCallRingsTheHeadsetWhoseButtonsAnswerAndEndIt()
    {
        using var app = RunningApp.WithJabberOnHeadset(out var jabber);
        // Using declarations unwind in reverse, so the pipe client is disposed before the app and
        // the connection closes before the plugin is unloaded.
        using var _ = jabber;

        jabber.Send(MessageType.CallEvent, JabberCallState.IncomingCall, callId: 7);
        Wait.For(() => app.HeadsetState("call") == "Incoming", "the headset to ring");

        // The headset's answer button only asks Jabber to accept call 7. The headset turns Active
        // after Jabber confirms with AnsweredCall.
        app.Press("answer");
        Assert.Equal(7u, jabber.Expect(JabberCallState.AcceptCall).id);
        jabber.Send(MessageType.CallEvent, JabberCallState.AnsweredCall, callId: 7);
        Wait.For(() => app.HeadsetState("call") == "Active", "the call to be active");
        Assert.True(app.Service.WaitFor<InCall>().IsInCall);
        // The call event names the Jabber plugin id and uses the headset's Path as its device id.
        var active = app.Service.WaitFor<CallEvent>().CallEventInfo;
        Assert.Equal((CallStateName.Active, PluginId.JABBER.ToString(), "usb/headset/1", CallDirection.Incoming),
            (active.Name, active.PluginId, active.DeviceId, active.Direction));

        app.Press("end");
        jabber.Expect(JabberCallState.TerminateCall);
        jabber.Send(MessageType.CallEvent, JabberCallState.TerminateCall, callId: 7);
        Wait.For(() => app.HeadsetState("call") == "Idle", "the call to end");
        app.Service.WaitFor<InCall>(m => !m.IsInCall);
        // The Disconnected event carries the same CallId as the Active one, so both describe one
        // call.
        Assert.Equal(active.CallId, app.Service.WaitFor<CallEvent>(e => e.CallEventInfo.Name == CallStateName.Disconnected).CallEventInfo.CallId);
    }

    [Fact]
    public void MuteFollowsBetweenJabberAndTheHeadset()
    {
        using var app = RunningApp.WithJabberOnHeadset(out var jabber);
        using var _ = jabber;
        // An outgoing call goes straight to Active on the headset, without ringing.
        jabber.Send(MessageType.CallEvent, JabberCallState.OutgoingCall, callId: 9);
        Wait.For(() => app.HeadsetState("call") == "Active", "the call");

        jabber.Send(MessageType.CallEvent, JabberCallState.MuteOn, callId: 9);
        Wait.For(() => app.HeadsetState("mute") == "1", "the headset to mute");
        Assert.True(new MMDeviceEnumerator().GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications).AudioEndpointVolume.Mute);

        // Unmuting on the headset goes back to Jabber as MuteOff.
        app.Press("unmute");
        jabber.Expect(JabberCallState.MuteOff);
    }
}
