/*
 * Tests the policy, in-call and languages jobs on their own, each over a Bus made for the test,
 * without a devices host. The policy test uses a Recorder that only keeps what is published, so no
 * bus is involved. Probe pairs a publishing subscription with a blocking listener that is pumped
 * with ReceiveEvents until enough events arrive. The languages test starts the cloud queries on a
 * catalog file that cannot be parsed, so that a lookup fails.
 */
using LensControlService.CallControl.InCallStateHandling;
using LensControlService.CloudStandIn;
using LensControlService.DeviceLanguages;
using LensControlService.DeviceLanguages.Helpers;
using LensControlService.DeviceSettingsPoliciesService;
using LensControlService.Events;
using LensControlService.Events.Events;
using LensControlService.Events.Events.DeviceLanguages;
using LensControlService.Events.Implementation;
using LensControlService.Utilities;
using LensControlService.Utilities.Device;
using Microsoft.Extensions.Logging.Abstractions;

namespace LensControlService.Devices.Tests;

/// <summary>
/// The rules the languages, policy and in-call jobs rest on, each part on a bus of its own.
/// </summary>
public class ServicePartsRulesTests
{
    /// <summary>
    /// xUnit makes a new class instance for each test, so each test gets a fresh bus.
    /// </summary>
    private readonly Bus bus = new(NullLogger<Bus>.Instance);

    /// <summary>
    /// Keeps each published event and ignores registrations, so the processor's requests can be
    /// inspected directly.
    /// </summary>
    private sealed class Recorder : ISubscription
    {
        public List<IEvent> Published { get; } = [];
        public ISubscription RegisterBlocking<T>(Action<T> handler) where T : class, IEvent => this;
        public ISubscription RegisterNonBlocking<T>(Func<T, Task> handler) where T : class, IEvent => this;
        public void Publish(IEvent outgoingEvent) => Published.Add(outgoingEvent);
        public void ReceiveEvents() { }
        public Task WaitForEventsAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        public void WaitForAsyncHandlersToComplete(CancellationToken cancellationToken) { }
        public void Dispose() { }
    }

    /// <summary> A publisher, and a listener that keeps the events of type T in their order. </summary>
    private (ISubscription Probe, Func<int, Task<List<T>>> WhenCount) Probe<T>() where T : class, IEvent
    {
        var received = new List<T>();
        var listener = bus.Subscribe("Listener").RegisterBlocking<T>(received.Add);
        return (bus.Subscribe("Probe"), async count =>
        {
            for (var i = 0; i < 100 && received.Count < count; i++)
            {
                await Task.Delay(50);
                listener.ReceiveEvents();
            }

            return received;
        });
    }

    [Fact]
    public void PolicyValuesAreConvertedToTheDevicesValuesForTheKnownDevicesOnly()
    {
        var recorder = new Recorder();
        var processor = new DeviceSettingsPolicyProcessor(NullLogger<DeviceSettingsPolicyProcessor>.Instance, recorder, new Utilities.Wrappers.FileSystem());
        // Only this serial is known, so the "unknown" id in the policy gives no requests.
        processor.AddOrUpdateDevice("C2B0000456", "camera");

        // The lowercase id "c2b0000456" still matches the serial "C2B0000456" that was added.
        processor.Process("""
            {"Input":{"DeviceIds":["c2b0000456","unknown"],"Com":{"Valnenex":{"VideoPolicyUpdates":{
              "TrackingMode":"Group","CameraMovement":"zoom","TrackingSpeed":"SLOW","FrameSize":"huge","AntiFlicker":"2",
              "BacklightCompensation":"1","MaximumZoom":"4x","WhiteBalance":" ","WhiteBalanceAutoMode":"TRUE"}}}}}
            """);

        // ToDictionary throws on a repeated name, so each setting must be requested exactly once.
        var sent = recorder.Published.OfType<DeviceSettingUpdateRequested>().ToDictionary(r => r.SettingName);
        Assert.All(sent.Values, request => Assert.Equal("camera", request.DeviceId));
        // Policy words become the device's values: for example "Group" becomes "Group Framing",
        // "zoom" becomes "Auto Pan", "2" gives "60Hz" and "1" gives the int 1. A blank white
        // balance gives null, and "TRUE" for its auto mode marks only that request as AutoMode.
        Assert.Equal(new Dictionary<string, object?>
        {
            ["Camera Tracking Mode"] = "Group Framing",
            ["Camera Movement"] = "Auto Pan",
            ["Tracking Speed"] = "CameraTrackingSpeedSlow",
            ["Frame Size"] = "FrameSizeWide",
            ["Anti-flicker (50Hz / 60Hz) solution"] = "60Hz",
            ["Backlight Compensation"] = 1,
            ["Maximum Zoom"] = "4x",
            ["White Balance"] = null,
        }, sent.ToDictionary(s => s.Key, s => s.Value.SettingValue));
        Assert.Equal(["White Balance"], sent.Values.Where(r => r.AutoMode).Select(r => r.SettingName));
        // Anti-flicker "1" converts to "50Hz", and a frame size with no mapping, "tight", converts
        // to an empty string.
        Assert.Equal(("50Hz", ""), (processor.GetSettingValue("Anti-flicker (50Hz / 60Hz) solution", "1"), processor.GetSettingValue("Frame Size", "tight")));
    }

    [Fact]
    public async Task InCallIsAnyOfItsSourcesAndIsPublishedOnlyWhenThatChanges()
    {
        var tracker = new InCallStateBackgroundService(NullLogger<InCallStateBackgroundService>.Instance, bus);
        var (probe, whenCount) = Probe<InCallUpdated>();
        await tracker.StartAsync(CancellationToken.None);

        Setting HeadsetCallStatus(params string[] states) => new()
        {
            Name = "headset call status",
            ValueStructArray = [.. states.Select(state => new[] { new BusListSettingsValueCompound { Name = "State", Value = state } })],
        };
        // Trace: softphone true starts the call and publishes true. A headset with one active
        // state, then softphone false, keep the call on. A check without a value, then an all-idle
        // headset, end it and publish false. An empty headset list changes nothing, and the check
        // set true publishes true again.
        probe.Publish(new SoftphoneInCallUpdated { InCall = true });
        probe.Publish(new DeviceSettingValueRead { Setting = HeadsetCallStatus("Idle", "Active") });
        probe.Publish(new SoftphoneInCallUpdated { InCall = false });
        probe.Publish(new DeviceSettingValueRead { Setting = new() { Name = "Call Status Check InCall" } });
        probe.Publish(new DeviceSettingValueRead { Setting = HeadsetCallStatus("Idle", "Idle") });
        probe.Publish(new DeviceSettingValueRead { Setting = HeadsetCallStatus() });
        probe.Publish(new DeviceSettingValueRead { Setting = new() { Name = "Call Status Check InCall", ValueBool = true } });

        Assert.Equal([true, false, true], (await whenCount(3)).Select(e => e.IsInCall));
        await tracker.StopAsync(CancellationToken.None);
    }

    [Fact]
    public async Task AfterAFailedCloudLookupAnAttachedDeviceIsOfferedItsCurrentLanguage()
    {
        // A catalog file that is not JSON makes the cloud language lookup fail.
        var brokenCatalog = Path.GetTempFileName();
        File.WriteAllText(brokenCatalog, "not json");
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { [CloudCatalogStandIn.DataFileSetting] = brokenCatalog }).Build();
        var cloud = new ServiceCollection().AddLogging().AddSingleton<IConfiguration>(configuration)
            .AddSingleton<Interfaces.Version.ILensControlServiceVersion, LensControlServiceVersion>()
            .UseCloudCatalogStandIn().BuildServiceProvider().GetRequiredService<CloudConnectivity.GraphQl.IGraphQlQuery>();
        var languages = new DeviceLanguagesBackgroundService(NullLogger<DeviceLanguagesBackgroundService>.Instance, bus, cloud, new LanguagesProvider(bus));
        var errors = new System.Collections.Concurrent.ConcurrentQueue<ErrorOccurred>();
        var offered = new TaskCompletionSource<DeviceSettingPossibleValuesUpdateRequested>();
        var probe = bus.Subscribe("Probe").RegisterNonBlocking<ErrorOccurred>(e => Task.Run(() => errors.Enqueue(e)))
            .RegisterNonBlocking<DeviceSettingPossibleValuesUpdateRequested>(e => Task.FromResult(offered.TrySetResult(e)));
        await languages.StartAsync(CancellationToken.None);

        // Asked again, a lookup that failed is reported instead of being repeated.
        var request = new LanguagesReadRequested { DeviceId = "d", LensProductId = "430b", FirmwareVersion = "2.1.0", CurrentValue = LanguageCode.EnglishUS };
        // Publishes the same request every 100 ms, up to 50 times, until the failure is reported.
        for (var i = 0; i < 50 && errors.IsEmpty; i++)
        {
            probe.Publish(request);
            await Task.Delay(100);
        }

        Assert.Equal(ErrorCode.Languages_LanguagesList_Exception, errors.First().Code);
        // Attaching the device with the same product and firmware offers only its current
        // language, "English US".
        probe.Publish(new DeviceAttached { Properties = new DeviceData { DeviceId = "d", LensProductId = "430b", FirmwareVersion = "2.1.0" } });
        Assert.Equal(["English US"], (await offered.Task.WaitAsync(TimeSpan.FromSeconds(5))).PossibleValues);
        await languages.StopAsync(CancellationToken.None);
    }
}
