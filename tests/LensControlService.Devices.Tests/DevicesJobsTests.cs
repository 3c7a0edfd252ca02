/*
 * Runs the jobs of the devices part through the bus of a DevicesHost, whose devices file stands
 * for the devices present. Tests edit that file to detach and reattach devices, publish requests,
 * and wait for the answering events, always registering a wait before the action that triggers it.
 * Settings are read and written by name, and errors come back in ErrorDesc or as ErrorOccurred.
 * The favorites test stops one host and starts another on the same folder, so the saved favorites
 * outlive the restart.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using LensControlService.Events;
using LensControlService.Events.Devices;
using LensControlService.Events.Devices.Settings;
using LensControlService.Devices.Favorites;
using static LensControlService.Devices.Tests.DevicesHost;

namespace LensControlService.Devices.Tests;

/// <summary>
/// The jobs of the devices part, started as the service starts it, over the device library's
/// stand-in and its devices file, driven through the bus.
/// </summary>
public class DevicesJobsTests
{
    private static JsonArray Devices(JsonNode file) => file["Devices"]!.AsArray();

    /// <summary>
    /// Takes the single entry whose DeviceId is "usb-camera-1" out of the file and returns it so
    /// that it can be added back; Single throws if there is no such entry or more than one.
    /// </summary>
    private static JsonNode RemoveCamera(JsonNode file) => Devices(file).Single(d => (string)d!["DeviceId"]! == "usb-camera-1")!
        .Let(camera => Devices(file).Remove(camera));

    [Fact]
    public async Task DevicesOfTheFileAreAttachedAtStartAndFollowTheFile()
    {
        var (host, enumerated) = await StartAsync();
        await using var _ = host;
        // Compares the attached ids in sorted order: "047F430B…" sorts before "047F92B2…" because
        // '4' comes before '9', so Headset comes first.
        Assert.Equal([Headset, Camera], enumerated.DevicesProperties.Where(d => d.Attached).Select(d => d.DeviceId).Order());

        var detached = host.WaitFor<DeviceDetached>(d => d.Properties.DeviceId == Camera);
        JsonNode? camera = null;
        // The removed entry is kept in camera so that the next edit can put the same device back.
        host.EditDevices(file => camera = RemoveCamera(file));
        await detached;

        var attached = host.WaitFor<DeviceAttached>(d => d.Properties.DeviceId == Camera);
        host.EditDevices(file => Devices(file).Add(camera));
        Assert.Equal("Valnenex Studio Camera C2", (await attached).Properties.ProductName);
    }

    [Fact]
    public async Task SettingsOfADeviceAreReadAllOrOne()
    {
        var (host, _) = await StartAsync();
        await using var __ = host;

        // With no match given, the first DeviceSettingsRead published after the request is taken.
        var all = await host.RequestAsync<DeviceSettingsRead>(new DeviceSettingsRequested { DeviceId = Camera });
        Assert.Equal("C2B0000456", all.SerialNumber);
        // Integer values come back as long, hence 128L.
        Assert.Equal(128L, all.Settings.Single(s => s.Name == "Brightness").ValueInt);

        var one = await host.ReadAsync(Headset, "Mute Reminder Time");
        Assert.Equal(15L, one.Setting.ValueInt);
    }

    [Fact]
    public async Task SetSettingChangesTheDeviceAndComesBackAsARead()
    {
        var (host, _) = await StartAsync();
        await using var __ = host;

        // Registered before the write, since a successful set is also published as a fresh
        // DeviceSettingValueRead.
        var changed = host.WaitFor<DeviceSettingValueRead>(r => r.Setting.Name == "Brightness");
        var updated = await host.SetAsync(Camera, "Brightness", 200);

        Assert.True(updated.Status, updated.ErrorDesc);
        Assert.Equal(200L, (await changed).Setting.ValueInt);
        Assert.Equal(200L, (await host.ReadAsync(Camera, "Brightness")).Setting.ValueInt);
    }

    [Fact]
    public async Task UnsupportedOrInvalidSettingsAreReportedAsErrors()
    {
        var (host, _) = await StartAsync();
        await using var __ = host;

        // Reading a setting the headset lacks gives an ErrorOccurred with the reading-failed code
        // and the setting's name.
        var error = await host.RequestAsync<ErrorOccurred>(new DeviceSettingValueRequested { DeviceId = Headset, SettingName = "Zoom" });
        Assert.Equal(ErrorCode.DeviceSettingsReadingFailed, error.Code);
        Assert.Contains("Zoom", error.Message);

        // An unknown setting, a value outside a setting's choices and an unknown device each come
        // back with a failed update whose ErrorDesc names the cause.
        Assert.Contains("NOT_SUPPORTED", (await host.SetAsync(Headset, "Zoom", 200)).ErrorDesc);
        Assert.Contains("INVALID_VALUE", (await host.SetAsync(Headset, "Mute Reminder", "Loud")).ErrorDesc);
        Assert.Contains("does not exist", (await host.SetAsync("no-such-device", "Brightness", 1)).ErrorDesc);
    }

    [Fact]
    public async Task RebootReattachesTheDeviceAndResetRestoresItsDefaults()
    {
        var (host, _) = await StartAsync();
        await using var __ = host;

        // Both waits are registered before the reboot request, which detaches the headset and then
        // attaches it again.
        var detached = host.WaitFor<DeviceDetached>(d => d.Properties.DeviceId == Headset);
        var attached = host.WaitFor<DeviceAttached>(d => d.Properties.DeviceId == Headset);
        host.Publish(new DeviceRebootRequested { DeviceId = Headset });
        await detached;
        await attached;

        Assert.True((await host.SetAsync(Camera, "Zoom", 300)).Status);
        // Matches only the read that carries 100, so the earlier read of 300 is ignored.
        var restored = host.WaitFor<DeviceSettingValueRead>(r => r.Setting.Name == "Zoom" && r.Setting.ValueInt == 100);
        host.Publish(new DeviceResetRequested { DeviceId = Camera });
        Assert.Equal(100L, (await restored).Setting.ValueInt);
    }

    [Fact]
    public async Task HistoricalDevicesAreRemovedOneOrAll()
    {
        var (host, _) = await StartAsync();
        await using var __ = host;
        var detached = host.WaitFor<DeviceDetached>(d => d.Properties.DeviceId == Camera);
        // The camera must be detached before it can be removed from the device history.
        host.EditDevices(file => RemoveCamera(file));
        await detached;

        // Removing a device from the history is expected to publish a new DevicesEnumerated
        // without it.
        var relisted = host.WaitFor<DevicesEnumerated>();
        var deleted = await host.RequestAsync<DeviceDeleted>(new DeviceRemovalRequested { DeviceId = Camera });
        Assert.Equal(Camera, deleted.DeviceId);
        Assert.Equal([Headset], (await relisted).DevicesProperties.Select(d => d.DeviceId));

        // Clearing the file detaches the headset, after which a cleanup request leaves no devices.
        host.EditDevices(file => Devices(file).Clear());
        await host.WaitFor<DeviceDetached>(d => d.Properties.DeviceId == Headset);
        var cleaned = await host.RequestAsync<DeviceListCleaned>(new DeviceListCleanupRequested());
        Assert.Empty(cleaned.DevicesProperties);
    }

    [Fact]
    public async Task LibraryLogConfigurationAndPrimaryCallDeviceAreSetAndRead()
    {
        var (host, _) = await StartAsync();
        await using var __ = host;
        var logFile = Path.Combine(host.Folder, "jalrelix.log");

        // Set with a plain Publish; the log request that follows must return the same path and
        // level.
        host.Publish(new DeviceLibrarySetLogRequested { Path = logFile, LogLevel = 4 });
        var log = await host.RequestAsync<DeviceLibraryLogRetrieved>(new DeviceLibraryLogRequested());
        Assert.Equal((logFile, 4), (log.Path, log.LogLevel));

        // Both requests pass once a PrimaryDeviceUpdated answer arrives.
        await host.RequestAsync<PrimaryDeviceUpdated>(new SetPrimaryDeviceRequested { DeviceId = Headset });
        await host.RequestAsync<PrimaryDeviceUpdated>(new GetPrimaryDeviceRequested());
    }

    [Fact]
    public async Task SettingsBlockedInACallAreDisabledWhileInCall()
    {
        var (host, _) = await StartAsync();
        await using var __ = host;

        // Going into a call publishes the headset's "Language Selection" with Enabled false;
        // leaving the call turns it back on.
        var blocked = await host.RequestAsync<DeviceSettingValueRead>(new InCallUpdated { IsInCall = true },
            r => r.DeviceId == Headset && r.Setting.Name == "Language Selection");
        Assert.False(blocked.Setting.Meta!.Enabled);

        var released = await host.RequestAsync<DeviceSettingValueRead>(new InCallUpdated { IsInCall = false },
            r => r.DeviceId == Headset && r.Setting.Name == "Language Selection");
        Assert.True(released.Setting.Meta!.Enabled);
    }

    [Fact]
    public async Task CameraFavoritesAreCreatedEditedAndReappliedAfterARestart()
    {
        var (host, _) = await StartAsync();
        var folder = host.Folder;
        await using (host)
        {
            // Reading the camera's settings publishes the "Favorites" setting, which starts at
            // "None".
            var created = await host.RequestAsync<DeviceSettingValueRead>(new DeviceSettingsRequested { DeviceId = Camera }, IsFavorites);
            Assert.Equal("None", created.Setting.Value);

            await Favorite(host, "Update", "Favorite 1");
            await Favorite(host, "Create", "Meeting");
            // The new brightness of 60 is expected to be recorded into the "Meeting" favorite on
            // its own.
            Assert.True((await host.SetAsync(Camera, "Brightness", 60)).Status);
            await RecordedAsync(host, "Meeting", "Brightness", "60");
            // Editing renames the current favorite, and the new name shows among the possible
            // values.
            var edited = await Favorite(host, "Edit", "Board meeting");
            Assert.Contains("Board meeting", edited.Setting.Meta!.PossibleValues);
        }

        // After a restart, the camera attaches with its own values and gets the saved favorite back.
        JsonNode? camera = null;
        // Starts again on the same folder, but with the camera out of the file, so it attaches
        // only after the waiter below is in place.
        var (restarted, _) = await StartAsync(folder, file => camera = RemoveCamera(file));
        await using var __ = restarted;
        var reapplied = restarted.WaitFor<DeviceSettingValueRead>(r => r.Setting.Name == "Brightness" && r.Setting.ValueInt == 60);
        // When the camera attaches with its own values, the saved favorite sets brightness back to
        // 60.
        restarted.EditDevices(file => Devices(file).Add(camera));
        await reapplied;
    }

    /// <summary> Waits until the favorite holds the setting's value: the favorites record it on their own. </summary>
    private static async Task RecordedAsync(DevicesHost host, string favorite, string settingName, string value)
    {
        var favorites = host.Services.GetRequiredService<IFavoritesProcessor>();
        // Polls up to 50 times at 100 ms, about 5 s, before failing the test.
        for (var attempt = 0; attempt < 50; attempt++)
        {
            // A read while the file is being replaced finds no file and gives an empty list.
            var entry = (await favorites.LoadFavoritesAsync(CancellationToken.None)).SingleOrDefault(f => f.DeviceId == Camera);
            // Comparing with == true covers both a missing camera entry and a value that is not
            // yet recorded.
            if (entry?.FavoriteSettings.Single(f => f.FavoriteName == favorite).Settings.Any(s => s.Name == settingName && s.Value?.ToString() == value) == true)
            {
                return;
            }

            await Task.Delay(100);
        }

        Assert.Fail($"{favorite} did not record {settingName} = {value}");
    }

    private static bool IsFavorites(DeviceSettingValueRead read) => read.DeviceId == Camera && read.Setting.Name == "Favorites";

    /// <summary>
    /// The favorites action is sent as a JSON string of Action and Value; the answer is the
    /// "Favorites" read whose value equals the given name.
    /// </summary>
    private static Task<DeviceSettingValueRead> Favorite(DevicesHost host, string action, string value) =>
        host.RequestAsync<DeviceSettingValueRead>(new DeviceSettingUpdateRequested
        {
            DeviceId = Camera,
            SettingName = "Favorites",
            SettingValue = JsonSerializer.Serialize(new { Action = action, Value = value }),
        }, read => IsFavorites(read) && (string?)read.Setting.Value == value);
}

internal static class Extensions
{
    /// <summary>
    /// Runs action on value and returns the same value, so a removal can also hand the removed node
    /// back.
    /// </summary>
    public static T Let<T>(this T value, Action<T> action)
    {
        action(value);
        return value;
    }
}
