/*
 * Drives SoftphoneAppManager through a fake process watcher and a fake plugin factory to check
 * when plugins are loaded, kept out and unloaded. The watcher's Raise stands in for a softphone
 * process starting or stopping, and its Running list for processes already up at startup. The
 * factory records every plugin it creates, whether or not that plugin initializes. Each test
 * builds a manager over these two with the real loader, bus, call manager and mute manager, then
 * reads the manager's plugin list and supported plugin states.
 */
using CallControl.CallManager;
using CallControl.PluginLoader;
using CallControl.Plugins;
using CallControl.Softphones;
using LensControlService.Events.Implementation;
using Microsoft.Extensions.Logging.Abstractions;

namespace CallControl.Tests;

/// <summary>
/// SoftphoneAppManager loading plugins through SoftphonePluginLoader as their processes start and stop.
/// </summary>
public class PluginLifecycleTests
{
    private readonly ProcessWatcher watcher = new();
    private readonly Factory factory = new();

    /// <summary>
    /// The loader is given only the fake factory, so that factory decides which plugins can be
    /// created.
    /// </summary>
    private SoftphoneAppManager Manager(params PluginInfo[] plugins) =>
        new(new Bus(NullLogger<Bus>.Instance), NullLogger<SoftphoneAppManager>.Instance,
            new CallControlApp.CallManager(null!, null!, NullLoggerFactory.Instance), new DeviceMuteManager(NullLogger<DeviceMuteManager>.Instance),
            new SoftphonePluginLoader([factory]), watcher, plugins);

    private static readonly PluginInfo Jabber = new() { PluginId = PluginId.JABBER, Guid = PluginGuid.JABBER, Name = PluginName.JABBER };
    private static readonly PluginInfo Zoom = new() { PluginId = PluginId.ZOOM, Guid = PluginGuid.ZOOM, Name = PluginName.ZOOM };

    [Fact]
    public void ProcessStartLoadsOnceAndStopUnloads()
    {
        var manager = Manager(Jabber);
        watcher.Raise(SoftphoneProcessType.Jabber, started: true);
        // A second start for a process whose plugin is already loaded creates nothing new.
        watcher.Raise(SoftphoneProcessType.Jabber, started: true);
        Assert.Single(factory.Created);
        Assert.Same(factory.Created[0], manager.GetPlugin(PluginGuid.JABBER));
        Assert.True(manager.GetSupportedPluginsStates().Single().IsConnectedToSoftphoneProcess);

        // A stop disposes the loaded plugin and clears it from both the list and the connected
        // state.
        watcher.Raise(SoftphoneProcessType.Jabber, started: false);
        Assert.True(factory.Created[0].Disposed);
        Assert.Empty(manager.GetPluginList());
        Assert.False(manager.GetSupportedPluginsStates().Single().IsConnectedToSoftphoneProcess);
    }

    [Fact]
    public void DisabledPluginWaitsForEnableWhileItsProcessRuns()
    {
        var manager = Manager(Jabber);
        manager.EnablePlugin(PluginGuid.JABBER, false);
        Assert.False(manager.GetSupportedPluginsStates().Single().IsEnabled);
        // While the plugin is disabled, a start of its process creates nothing. Enabling it later
        // loads it because the start was remembered, even though the watcher's Running list stays
        // empty.
        watcher.Raise(SoftphoneProcessType.Jabber, started: true);
        Assert.Empty(factory.Created);

        Assert.True(manager.EnablePlugin(PluginGuid.JABBER, true));
        Assert.NotNull(manager.GetPlugin(PluginGuid.JABBER));
        Assert.True(manager.EnablePlugin(PluginGuid.JABBER, false));
        Assert.Empty(manager.GetPluginList());
        // EnablePlugin returns false when the plugin is already disabled, and true when the call
        // changed its state.
        Assert.False(manager.EnablePlugin(PluginGuid.JABBER, false));
    }

    [Fact]
    public void PluginsThatCannotLoadOrInitializeStayOut()
    {
        // The Jabber plugin is created but fails Initialize, and the factory refuses the other
        // plugin. So one plugin exists and none is loaded.
        factory.InitializeSucceeds = false;
        var manager = Manager(Jabber, Zoom);
        watcher.Raise(SoftphoneProcessType.Jabber, started: true);
        factory.InitializeSucceeds = true;
        watcher.Raise(SoftphoneProcessType.Zoom, started: true);

        Assert.Single(factory.Created);
        Assert.Empty(manager.GetPluginList());
        Assert.All(manager.GetSupportedPluginsStates(), s => Assert.False(s.IsConnectedToSoftphoneProcess));
    }

    [Fact]
    public void SoftphoneRunningAtStartupIsLoaded()
    {
        // Added before the manager exists, so only the startup scan can find it. Wait.For lets
        // that scan finish after construction.
        watcher.Running.Add(SoftphoneProcessType.Jabber);
        var manager = Manager(Jabber);
        Wait.For(() => manager.GetPlugin(PluginGuid.JABBER), "the startup scan");
    }

    private sealed class ProcessWatcher : ISoftphoneProcessWatcher
    {
        public List<SoftphoneProcessType> Running { get; } = [];
        public event Action<SoftphoneProcessType>? SoftphoneProcessStarted;
        public event Action<SoftphoneProcessType>? SoftphoneProcessStopped;

        /// <summary>
        /// Raises the start or stop event for one process type, synchronously on the test's thread.
        /// </summary>
        public void Raise(SoftphoneProcessType type, bool started) =>
            (started ? SoftphoneProcessStarted : SoftphoneProcessStopped)?.Invoke(type);

        public IEnumerable<SoftphoneProcessType> GetRunningSoftphones() => Running;
        public void Dispose() { }
    }

    /// <summary>
    /// Creates plugins for Jabber only, as the app's factories do.
    /// </summary>
    private sealed class Factory : IPluginFactory
    {
        public List<Plugin> Created { get; } = [];
        public bool InitializeSucceeds { get; set; } = true;

        /// <summary>
        /// Only the Jabber plugin's Guid can be created; any other PluginInfo is refused.
        /// </summary>
        public bool CanCreate(PluginInfo info) => info.Guid == PluginGuid.JABBER;

        public IPlugin Create(PluginInfo info)
        {
            // The plugin is recorded before any Initialize call, so plugins that fail to
            // initialize still count.
            var plugin = new Plugin(info, InitializeSucceeds);
            Created.Add(plugin);
            return plugin;
        }
    }

    private sealed class Plugin(PluginInfo info, bool initializes) : BasePlugin(info.Guid, info.PluginId, info.Name)
    {
        public bool Disposed { get; private set; }
        public override string PluginVersion => "";
        public override string PluginActiveDeviceName => "";
        /// <summary>
        /// Initialize reports the flag captured at creation, and Dispose only records that it ran.
        /// </summary>
        public override bool Initialize() => initializes;
        public override bool SetActiveDevice(IDevice dev) => true;
        public override void ResetActiveDevice() { }
        public override void SendSetMuteRequest(bool isMute) { }
        public override void SendAnswerCallRequest(Guid callId) { }
        public override void SendEndCallRequest(Guid callId) { }
        public override void SendHoldCallRequest(Guid callId) { }
        public override void SendFlashRequest(Guid callId) { }
        public override void SendRejectCallRequest(Guid callId) { }
        public override void SendResumeCallRequest(Guid callId) { }
        public override void Dispose() => Disposed = true;
    }
}
