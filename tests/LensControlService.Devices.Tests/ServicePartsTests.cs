/*
 * These tests register the service parts the way Program joins them on top of the devices host,
 * then drive them through a client of the client API or through the host's bus.
 * StartWithClientAsync starts the host with UseServiceParts on a chosen client API port and
 * connects a client whose messages land in an Inbox. It waits for ClientRegistered before
 * returning, so a test can send at once. Each wait on a bus event is created before the message
 * that should raise it is sent, so the wait is already in place when the event comes.
 */
using System.Text.Json.Nodes;
using LensControlService.CloudStandIn;
using LensControlService.DeviceLanguages;
using LensControlService.DeviceLanguages.Helpers;
using LensControlService.Events;
using LensControlService.JsonMessageClient;
using LensControlService.LensServiceApi.Messages;
using LensControlService.LensServiceApi.Messages.Api;
using LensControlService.Utilities;
using static LensControlService.Devices.Tests.ClientApiTests;
using static LensControlService.Devices.Tests.DevicesHost;

namespace LensControlService.Devices.Tests;

using ClientRegistered = LensServiceApi.Messages.ClientRegistered;

/// <summary>
/// The device languages, cloud policies, in-call state and call events as Program joins them,
/// over the devices part, the cloud stand-in and the client API.
/// </summary>
public class ServicePartsTests
{
    /// <summary>
    /// Adds the languages provider, its background service, the device and cloud setting policies,
    /// and the in-call and call event parts. It is internal and static so that it can be passed as
    /// the services callback of DevicesHost.StartAsync.
    /// </summary>
    internal static void UseServiceParts(IServiceCollection services) =>
        services.AddSingleton<ILanguagesProvider, LanguagesProvider>()
            .AddHostedService<DeviceLanguagesBackgroundService>()
            .UseDeviceSettingsPolicies()
            .UseCloudSettingsPolicyStandIn()
            .UseInCallStateEvents()
            .UseCallEvents();

    private static async Task<(DevicesHost Host, WebSocketMessageClient Client, Inbox Inbox)> StartWithClientAsync()
    {
        var port = FreePort();
        // The second value of the start result is not needed here.
        var (host, _) = await StartAsync(clientApiPort: port, services: UseServiceParts);
        var inbox = new Inbox();
        var client = Connect(port, inbox);
        // Registration must be confirmed before the test sends, or the client's first messages
        // could come before the service knows it.
        await inbox.Next<ClientRegistered>();
        return (host, client, inbox);
    }

    [Fact]
    public async Task AHeadsetOffersTheCloudsLanguagesAndAChoiceSchedulesItsDownload()
    {
        var (host, client, inbox) = await StartWithClientAsync();
        await using var _ = host;
        using var __ = client;

        client.Send(new DeviceSetting { DeviceId = Headset, Setting = new() { Name = "Language Selection" } });
        // Copies of the setting sent before the cloud's languages arrive lack Spanish, so the wait
        // skips them and takes the first one that offers it.
        var offered = await inbox.Next<DeviceSetting>(s => s.DeviceId == Headset && s.Setting.Meta?.PossibleValues.Contains("Spanish") == true);
        // The whole list, in its order, must match.
        Assert.Equal(["English US", "English UK", "German", "French", "Spanish"], offered.Setting.Meta!.PossibleValues);

        // The wait is created before the choice is sent, and is awaited only after the send.
        var scheduled = host.WaitFor<ScheduleDfuRequested>();
        client.Send(new SetDeviceSetting { DeviceId = Headset, Name = "Language Selection", Value = "Spanish" });
        var request = await scheduled;
        // Comparing one tuple checks all four fields of the request at once.
        Assert.Equal((Headset, DfuExecutionType.OtapDownload, "2.1.0", "1034"), (request.DeviceId, request.DfuType, request.FirmwareVersion, request.LanguageId));
    }

    [Fact]
    public async Task TheCloudsPoliciesAreAppliedToTheSimulatedDevices()
    {
        // No client API port is given; this test reads the devices only over the bus.
        var (host, _) = await StartAsync(services: UseServiceParts);
        await using var _ = host;

        // The camera's Lens device id, which its policy names, is known once its MAC reads are
        // given up (some seconds).
        async Task<Setting> Eventually(string deviceId, string name, Func<Setting, bool> applied)
        {
            // The loop reads at most 41 times with 500 ms between reads, about 20 seconds. At i ==
            // 40 it returns the setting even if it is not applied, so the assertion then fails and
            // shows the value it read.
            for (var i = 0; ; i++)
            {
                var setting = (await host.ReadAsync(deviceId, name)).Setting;
                if (applied(setting) || i == 40) return setting;
                await Task.Delay(500);
            }
        }

        Assert.Equal("Speaker Framing", (await Eventually(Camera, "Camera Tracking Mode", s => s.ValueEnum == "Speaker Framing")).ValueEnum);
        var whiteBalance = await Eventually(Camera, "White Balance", s => s.ValueInt == 5000);
        // White balance must be fixed at 5000, with auto mode off.
        Assert.Equal((5000L, false), (whiteBalance.ValueInt, whiteBalance.AutoMode));
        Assert.Equal("50Hz", (await Eventually(Camera, "Anti-flicker (50Hz / 60Hz) solution", s => s.ValueEnum == "50Hz")).ValueEnum);
        Assert.Equal("Off", (await Eventually(Headset, "Mute Reminder", s => s.ValueEnum == "Off")).ValueEnum);
    }

    [Fact]
    public async Task InCallStateFollowsAClientAndADeviceSettingAndBlocksSettings()
    {
        var (host, client, inbox) = await StartWithClientAsync();
        await using var _ = host;
        using var __ = client;

        var inCall = host.WaitFor<InCallUpdated>();
        // Blocking is seen on the headset as an IN_CALL_SETTING_BLOCKED status.
        var blocked = host.WaitFor<DeviceStatusUpdate>(u => u.DeviceId == Headset && u.Statuses.Contains(SettingStatus.IN_CALL_SETTING_BLOCKED));
        client.Send(new InCall { IsInCall = true });
        Assert.True((await inCall).IsInCall);
        await blocked;
        // The client must also see Language Selection disabled while in a call.
        await inbox.Next<DeviceSetting>(s => s.DeviceId == Headset && s.Setting.Name == "Language Selection" && s.Setting.Meta?.Enabled == false);

        // A new wait is made for each change, since each one is awaited only once.
        var callEnded = host.WaitFor<InCallUpdated>();
        client.Send(new InCall { IsInCall = false });
        Assert.False((await callEnded).IsInCall);

        var headsetCall = host.WaitFor<InCallUpdated>();
        host.EditDevices(file =>
        {
            var state = file["Devices"]![0]!["Settings"]!.AsArray().Single(s => (string?)s!["Name"] == "Headset Call Status")!["ValueStructArray"]![0]![0]!;
            state["Value"] = "Active";
            // Value and ValueEnum are both set, so that either one reads as Active.
            state["ValueEnum"] = "Active";
        });
        // The headset's own call status alone is enough to put the service back in a call, with no
        // client message.
        Assert.True((await headsetCall).IsInCall);
    }

    [Fact]
    public async Task ACallEventOfTheAppIsPassedOnAsItsDevicesCallStatus()
    {
        var (host, client, _) = await StartWithClientAsync();
        await using var _ = host;
        using var __ = client;

        // Each app call state name must be passed on as its lowercase status: Active as
        // "connected", Disconnected as "stopped".
        foreach (var (name, status) in new[] { (CallStateName.Active, "connected"), (CallStateName.Disconnected, "stopped") })
        {
            var passedOn = host.WaitFor<DeviceCallConnectionStatusChanged>();
            client.Send(new CallEvent { CallEventInfo = new() { CallId = "1", DeviceId = "usb-headset-1", Name = name } });
            var changed = await passedOn;
            // The source of the passed-on status is the device id of the app's event,
            // "usb-headset-1", not one of the host's device constants.
            Assert.Equal(("usb-headset-1", status), (changed.Source, changed.CallStatus));
        }
    }
}
