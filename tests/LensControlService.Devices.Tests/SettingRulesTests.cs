/*
 * Checks the devices part's setting rules through the message bus against a fresh `DevicesHost`
 * per test: parent settings that disable or hide children, settings merged into switches or
 * one-offs, certificate and password installs, and WiFi joins. `ReadAsync` and `ReadAllAsync` read
 * settings directly. `Changed` waits for the `DeviceSettingValueRead` event that reports a
 * setting's new state, and each test starts that wait before the set that causes it, then awaits
 * it after the set's reply. `Headset` and `Camera` are device ids imported from `DevicesHost`.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using LensControlService.Events;
using LensControlService.Events.Devices.Settings;
using static LensControlService.Devices.Tests.DevicesHost;

namespace LensControlService.Devices.Tests;

/// <summary>
/// The setting rules of the devices part, through the bus, over the devices of the stand-in's file.
/// </summary>
public sealed class SettingRulesTests : IAsyncLifetime
{
    /// <summary>
    /// Assigned in `InitializeAsync` before any test runs and disposed in `DisposeAsync`.
    /// </summary>
    private DevicesHost host = null!;

    public async Task InitializeAsync() => (host, _) = await StartAsync();

    public async Task DisposeAsync() => await host.DisposeAsync();

    /// <summary>
    /// Completes with the first value-read event for the given device and setting name whose
    /// setting also passes `match`.
    /// </summary>
    private Task<DeviceSettingValueRead> Changed(string deviceId, string name, Func<Setting, bool> match) =>
        host.WaitFor<DeviceSettingValueRead>(read => read.DeviceId == deviceId && read.Setting.Name == name && match(read.Setting));

    /// <summary>
    /// Request and reply over the bus: every setting of the device in one reply.
    /// </summary>
    private async Task<IReadOnlyList<Setting>> ReadAllAsync(string deviceId) =>
        (await host.RequestAsync<DeviceSettingsRead>(new DeviceSettingsRequested { DeviceId = deviceId })).Settings;

    [Fact]
    public async Task ManageAllAndWearingSensorDisableTheirChildren()
    {
        // Turning "Manage All" off disables its children: "Calls" is reported disabled, and "Hold
        // Reminder" reads as disabled.
        var calls = Changed(Headset, "Calls", s => !s.Meta!.Enabled);
        Assert.True((await host.SetAsync(Headset, "Manage All", false)).Status);
        await calls;
        Assert.False((await host.ReadAsync(Headset, "Hold Reminder")).Setting.Meta!.Enabled);

        var autoAnswer = Changed(Headset, "Auto-Answer", s => !s.Meta!.Enabled);
        // "Wearing Sensor" off likewise disables "Auto-Answer" and "Auto-Pause Music".
        Assert.True((await host.SetAsync(Headset, "Wearing Sensor", false)).Status);
        await autoAnswer;
        Assert.False((await host.ReadAsync(Headset, "Auto-Pause Music")).Setting.Meta!.Enabled);
    }

    [Fact]
    public async Task AntiStartleSettingsAreOneOffOnEnhancedSetting()
    {
        var settings = await ReadAllAsync(Headset);
        // The full list carries only "Anti Startle 2", starting at "Off"; neither other
        // anti-startle name is listed.
        Assert.Equal("Off", settings.Single(s => s.Name == "Anti Startle 2").Value);
        Assert.DoesNotContain(settings, s => s.Name is "Anti Startle" or "Anti-Startle");

        var enhanced = Changed(Headset, "Anti Startle 2", s => s.Value?.ToString() == "Enhanced");
        Assert.True((await host.SetAsync(Headset, "Anti Startle 2", "Enhanced")).Status);
        await enhanced;
        // Yet "Anti Startle" can still be read by name, and choosing "Enhanced" sets it to true.
        Assert.True((await host.ReadAsync(Headset, "Anti Startle")).Setting.ValueBool);
    }

    [Fact]
    public async Task AncAndTransparencyModesAreShownAsSwitches()
    {
        var settings = await ReadAllAsync(Headset);
        // The ANC and transparency modes are listed as bool switches, ANC on and transparency off,
        // while "ANC Mode" itself is hidden.
        Assert.True(settings.Single(s => s.Name == "ANC Mode Bool").ValueBool);
        Assert.False(settings.Single(s => s.Name == "Transparency Mode Bool").ValueBool);
        Assert.False(settings.Single(s => s.Name == "ANC Mode").Meta!.Visible);

        // Turning the ANC switch off sets the hidden "ANC Mode" to "Off".
        Assert.True((await host.SetAsync(Headset, "ANC Mode Bool", false)).Status);
        Assert.Equal("Off", (await host.ReadAsync(Headset, "ANC Mode")).Setting.ValueEnum);
    }

    [Fact]
    public async Task CameraTrackingModeLimitsTheModesAndHidesItsDependentSettings()
    {
        var trackingMode = (await host.ReadAsync(Camera, "Camera Tracking Mode")).Setting;
        // "People Framing" is not among the offered tracking modes.
        Assert.DoesNotContain("People Framing", trackingMode.Meta!.PossibleValues);

        var hidden = Changed(Camera, "Camera Movement", s => !s.Meta!.Visible);
        // "Gallery" hides "Camera Movement" (awaited as an event) and "Frame Size" (read
        // directly).
        Assert.True((await host.SetAsync(Camera, "Camera Tracking Mode", "Gallery")).Status);
        await hidden;
        Assert.False((await host.ReadAsync(Camera, "Frame Size")).Setting.Meta!.Visible);

        // Read one by one, the dependent settings follow the mode as its change shows them.
        var shown = Changed(Camera, "Tracking Speed", s => s.Meta!.Visible);
        Assert.True((await host.SetAsync(Camera, "Camera Tracking Mode", "Presenter")).Status);
        await shown;
        // Under "Presenter", "Camera Movement" stays hidden while "Tracking Speed" is shown.
        Assert.False((await host.ReadAsync(Camera, "Camera Movement")).Setting.Meta!.Visible);
        Assert.True((await host.ReadAsync(Camera, "Tracking Speed")).Setting.Meta!.Visible);
        // Under "Conversation", "Camera Movement" is hidden too; the read follows the set's reply,
        // with no event awaited.
        Assert.True((await host.SetAsync(Camera, "Camera Tracking Mode", "Conversation")).Status);
        Assert.False((await host.ReadAsync(Camera, "Camera Movement")).Setting.Meta!.Visible);
    }

    [Fact]
    public async Task CertificatesAreInstalledOnlyWithTheirPfxPassword()
    {
        // A self-signed 2048-bit RSA certificate valid for one day, exported as a base64 PFX
        // protected by the password "secret".
        using var key = RSA.Create(2048);
        using var certificate = new CertificateRequest("CN=camera", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1));
        var pfx = Convert.ToBase64String(certificate.Export(X509ContentType.Pfx, "secret"));
        // The three compound entries the "Install Cert" setting takes: PFX bytes, certificate type
        // and PFX password.
        List<BusListSettingsValueCompound> Install(string type, string password) =>
            [new() { Name = "CertificateBytes", Value = pfx }, new() { Name = "CertificateType", Value = type }, new() { Name = "CertificatePassword", Value = password }];

        // A wrong password is refused with an error naming the PFX password.
        Assert.Contains("PFX Password incorrect", (await host.SetAsync(Camera, "Install Cert", null, Install("Client", "wrong"))).ErrorDesc);
        // The right password with type "WifiCa" is refused for this certificate with an error
        // mentioning a CA certificate.
        Assert.Contains("CA certificate", (await host.SetAsync(Camera, "Install Cert", null, Install("WifiCa", "secret"))).ErrorDesc);

        // A client install succeeds, and "Provision Client Cert" reports a compound holding the
        // password.
        var installed = Changed(Camera, "Provision Client Cert", s => s.ValueCompound!.Any(c => c.Value?.ToString() == "secret"));
        Assert.True((await host.SetAsync(Camera, "Install Cert", null, Install("Client", "secret"))).Status);
        await installed;
    }

    [Fact]
    public async Task PasswordChangeRecordsAWeakPassword()
    {
        // Waits for the password-change event of the camera, started before the set.
        var changed = host.WaitFor<DevicePasswordChangedReceived>(c => c.DeviceId == Camera);
        Assert.True((await host.SetAsync(Camera, "Change password", null,
            [new() { Name = "weakPassword", Type = "bool", Value = true }, new() { Name = "Admin Password", Type = "string", Value = "1234" }])).Status);

        Assert.True((await changed).Status);
        // With `weakPassword` true, "Simple Password Value" reads true.
        Assert.True((await host.ReadAsync(Camera, "Simple Password Value")).Setting.ValueBool);

        // A password that is not weak clears the flag.
        Assert.True((await host.SetAsync(Camera, "Change password", null,
            [new() { Name = "weakPassword", Type = "bool", Value = false }, new() { Name = "Admin Password", Type = "string", Value = "Str0ng-Passw0rd" }])).Status);
        Assert.False((await host.ReadAsync(Camera, "Simple Password Value")).Setting.ValueBool);
    }

    [Fact]
    public async Task WifiConnectReportsTheJoinedNetwork()
    {
        // Any change of "WiFi Status" counts.
        var status = Changed(Camera, "WiFi Status", _ => true);
        Assert.True((await host.SetAsync(Camera, "WiFi", null,
            [new() { Name = "WiFi Action", Value = "connect" }, new() { Name = "WiFi Connect Param SSID", Value = "Office" }])).Status);

        // The status compound names the joined SSID.
        Assert.Equal("Office", (await status).Setting.ValueCompound!.Single(c => c.Name == "WiFi Status Connection Info SSID").Value?.ToString());
    }
}
