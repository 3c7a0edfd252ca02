/*
 * Tests a simulated display that `Make` builds over `DisplayControls`, covering its int, bool,
 * enum, string and compound features, its camera's settings and reset, and the
 * `DeferredEventHandler` queue. Each test gets a fresh display, so no device state carries from
 * one test to the next. The one piece of shared state is `_notified`, which collects every (id,
 * setting) pair the display reports through its callback. The camera tests read `_notified` back
 * under the same lock the callback takes.
 */
using DisplayManagerCore;
using DisplayManagerCore.Defines;
using DisplayManagerCore.Example;
using DisplayManagerCore.Features;
using HP.ExternalDisplayControl;
using HP.ExternalDisplayControl.Enumerations;

namespace DisplayManagerCore.Tests;

public class DisplayManagerCoreTests
{
    /// <summary>
    /// The display id. The same value keys `DisplayControls` and `SimulatedDisplay`, and
    /// `GetBrightness` and `GetResolution` are queried with it.
    /// </summary>
    private const string Id = "DISPLAY1";
    /// <summary>
    /// The camera path whose VID/PID fields are expected to make the AI features visible. The reset
    /// test finds the same two fields in the camera's notification id, "Display Camera
    /// (03f0:06b5)".
    /// </summary>
    private const string AiCamera = @"\\?\usb#vid_03f0&pid_06b5&mi_00#6&1a2b&0&0000#{e5323777-f976-4f5b-9b55-b94699c46e44}\global";
    /// <summary>
    /// The same path form as `AiCamera` but with other VID/PID fields, so only the common camera
    /// features should be visible.
    /// </summary>
    private const string OtherCamera = @"\\?\usb#vid_046d&pid_085e&mi_00#6&3c4d&0&0000#{e5323777-f976-4f5b-9b55-b94699c46e44}\global";
    /// <summary>
    /// Filled by the display's notify callback under a lock and read under the same lock, so a
    /// notification raised while a test checks the list cannot interleave with the read.
    /// </summary>
    private readonly List<(string Id, DisplaySetting Setting)> _notified = new();

    /// <summary>
    /// Builds a new display per call. The same id and camera path go to both the controls and the
    /// display, and every notification is recorded in `_notified`.
    /// </summary>
    private SimulatedDisplay Make(string cameraPath = AiCamera) =>
        new(new DisplayControls(Id, cameraPath), Id, cameraPath, (id, setting) => { lock (_notified) _notified.Add((id, setting)); });

    [Fact]
    public void Int_brightness_is_written_within_its_range_and_turns_auto_brightness_off()
    {
        var display = Make();
        var brightness = display.Features[FeatureName.Brightness];
        // Auto brightness is switched on first so the brightness write below can show that it
        // turns it off again.
        Assert.True(display.Features[FeatureName.AutoBrightness].SetValue(true));

        // An accepted brightness write also sets `AutoBrightness` to false, as the next line
        // checks.
        Assert.True(brightness.SetValue(35));
        Assert.Equal(false, display.Features[FeatureName.AutoBrightness].GetValue());
        // Reads the value back from the controls rather than from the feature, proving 35 was
        // written to the display.
        Assert.True(display.GetDisplayControls().GetBrightness(Id, out int held));
        Assert.Equal(35, held);

        // 101 is refused; the power test writes 100 successfully, so the accepted range ends at
        // 100.
        Assert.False(brightness.SetValue(101));
        // A string is refused even when it holds a number, so values are not parsed into the
        // feature's int type.
        Assert.False(brightness.SetValue("40"));
        // Neither refused write changed the stored value.
        Assert.Equal(35, brightness.GetValue());
    }

    [Fact]
    public void Bool_dynamic_contrast_is_disabled_and_switched_off_under_auto_brightness_or_a_fixed_preset()
    {
        var display = Make();
        var dynamicContrast = display.Features[FeatureName.DynamicContrast];
        // Under the display's starting preset, dynamic contrast is disabled.
        Assert.False(dynamicContrast.IsEnable);

        // Choosing the "Custom" preset enables dynamic contrast, so it can be written.
        Assert.True(display.Features[FeatureName.ColorPreset].SetValue("Custom"));
        Assert.True(dynamicContrast.IsEnable);
        Assert.True(dynamicContrast.SetValue(true));
        // `GetFeatureValueFromDisplay` reads the display itself, unlike `GetValue`, which answers
        // from the feature.
        Assert.True(dynamicContrast.GetFeatureValueFromDisplay(out object held) && (bool)held);

        // Switching auto brightness on disables dynamic contrast again and also turns it off, both
        // in the feature and on the display.
        display.Features[FeatureName.AutoBrightness].SetValue(true);
        Assert.False(dynamicContrast.IsEnable);
        Assert.Equal(false, dynamicContrast.GetValue());
        Assert.True(dynamicContrast.GetFeatureValueFromDisplay(out held) && !(bool)held);
    }

    [Fact]
    public void Enum_input_source_offers_the_display_inputs_and_refuses_others()
    {
        var display = Make();
        var input = (EnumFeatureDefinition)display.Features[FeatureName.InputSource];
        // The offered inputs come in this exact order.
        Assert.Equal(new[] { "DisplayPort", "HDMI 1", "HDMI 2", "USB-C" }, input.PossibleValues);

        // A listed input is accepted and reaches the display.
        Assert.True(input.SetValue("USB-C"));
        Assert.True(input.GetFeatureValueFromDisplay(out object held));
        Assert.Equal("USB-C", held);

        // Values outside `PossibleValues`, including the empty string, are refused and leave
        // "USB-C" in place.
        Assert.False(input.SetValue("VGA"));
        Assert.False(input.SetValue(string.Empty));
        Assert.Equal("USB-C", input.GetValue());
    }

    [Fact]
    public void String_features_are_read_only_and_power_is_read_afresh()
    {
        var display = Make();
        // `CreateSetting` turns the feature into the client-facing setting: type "string", the
        // same text in `Value` and `ValueString`, and `ReadOnly` metadata.
        var power = DisplaySettingBuilder.CreateSetting(display.Features[FeatureName.PowerConsumption]);
        Assert.Equal("string", power.Type);
        Assert.Equal("28 W", power.Value);
        Assert.Equal("28 W", power.ValueString);
        Assert.True(power.DisplayMeta.ReadOnly);

        // Raising brightness to 100 changes the power reading from 28 W to 32 W, so power is read
        // again on each `GetValue` rather than held.
        display.Features[FeatureName.Brightness].SetValue(100);
        Assert.Equal("32 W", display.Features[FeatureName.PowerConsumption].GetValue());
        // The MAC address is read-only: a write is refused and the first value stays.
        Assert.False(display.Features[FeatureName.MacAddress].SetValue("02-00-00-00-00-02"));
        Assert.Equal("02-00-00-00-00-01", display.Features[FeatureName.MacAddress].GetValue());
    }

    [Fact]
    public void Compound_resolution_and_rate_start_at_the_current_mode_and_write_a_mode_the_display_offers()
    {
        var display = Make();
        var mode = display.Features[FeatureName.ResolutionAndRefreshRate];
        // Joins the compound's values in their order, refresh rate first and then resolution,
        // giving "60 @ 1920x1080".
        string Values() => string.Join(" @ ", DisplaySettingBuilder.CreateSetting(mode).ValueCompound.Select(s => s.Value));
        // The first compound entry is the refresh rate. Its possible values are the rates offered
        // at the current resolution, highest first: "75", "60" at 1920x1080.
        List<string> Rates() => DisplaySettingBuilder.CreateSetting(mode).DisplayMeta.Compound[0].PossibleValues;
        Assert.Equal("60 @ 1920x1080", Values());
        Assert.Equal(new[] { "75", "60" }, Rates());

        // Only the resolution is named: the current rate goes with it.
        Assert.True(mode.SetValue(new List<DisplaySetting> { new() { Name = "Resolution", Value = "1280x720" } }));
        // The controls now hold 1280x720, so the partial write reached the display.
        Assert.True(display.GetDisplayControls().GetResolution(Id, out string resolution));
        Assert.Equal("1280x720", resolution);

        // 75 Hz is not offered at 2560x1440, so its highest rate is used.
        mode.SetValue(new List<DisplaySetting> { new() { Name = "Resolution", Value = "2560x1440" }, new() { Name = "Refresh Rate", Value = "75" } });
        // After asking for 75 Hz at 2560x1440, the mode reads 60 @ 2560x1440.
        Assert.Equal("60 @ 2560x1440", Values());
        // Only 60 is offered at that resolution.
        Assert.Equal(new[] { "60" }, Rates());

        // A resolution the display does not offer makes the whole write fail.
        Assert.False(mode.SetValue(new List<DisplaySetting> { new() { Name = "Resolution", Value = "800x600" } }));
    }

    [Theory]
    [InlineData(AiCamera, true)]
    [InlineData(OtherCamera, false)]
    public void Camera_AI_features_show_only_for_the_listed_VID_PID(string cameraPath, bool ai)
    {
        // The display's first camera, built from the given path.
        var camera = Make(cameraPath).GetCameras()[0];
        // Names of the settings whose metadata marks them visible.
        var visible = camera.GetSettings().Where(s => s.DisplayMeta.Visible).Select(s => s.Name).ToList();
        // Zoom is visible for either camera.
        Assert.Contains("Display Camera Zoom", visible);
        // The camera moves its zoom in steps of 10, and the client is told so.
        Assert.Equal(10, camera.GetSetting("Display Camera Zoom").DisplayMeta.RangeStep);
        // The four AI features are visible exactly when the path is `AiCamera`.
        foreach (var label in new[] { "Display Camera Background Blur", "Display Camera Auto Framing", "Display Camera HDR", "Display Camera AI Face AE" })
        {
            Assert.Equal(ai, visible.Contains(label));
        }
        // The camera is disposed at the end of each case.
        camera.Dispose();

        // A camera path not in the device-interface form of the constants above is refused by the
        // constructor with an `ArgumentException`.
        Assert.Throws<ArgumentException>(() => new DisplayCamera.DisplayCamera(new DisplayControls(Id, "usb#camera"), "Camera", "usb#camera", Array.Empty<object>(), null));
    }

    [Fact]
    public void Camera_reset_restores_the_camera_and_resyncs_and_notifies_the_cached_values()
    {
        var camera = Make().GetCameras()[0];
        // A zoom of 250 and a background blur of true are accepted; a zoom of 500 is refused as
        // out of range.
        Assert.True(camera.SetFeatureValue("Display Camera Zoom", 250));
        Assert.True(camera.SetFeatureValue("Display Camera Background Blur", true));
        Assert.False(camera.SetFeatureValue("Display Camera Zoom", 500));

        // Writing true to the reset feature puts the camera back to zoom 100 with blur off, and
        // the cached settings follow.
        Assert.True(camera.SetFeatureValue("Display Camera Reset", true));
        Assert.Equal(100, camera.GetSetting("Display Camera Zoom").Value);
        Assert.Equal(false, camera.GetSetting("Display Camera Background Blur").Value);
        // Reset also notifies the new values: the zoom of 100 arrives under the camera's id, which
        // carries its VID:PID.
        lock (_notified)
        {
            Assert.Contains(_notified, n => n.Id == "Display Camera (03f0:06b5)" && n.Setting.Name == "Display Camera Zoom" && Equals(n.Setting.Value, 100));
        }
        camera.Dispose();
    }

    [Fact]
    public void Deferred_events_collapse_repeats_run_once_settled_and_the_queue_waits_between_checks()
    {
        // Cancels the handler's loop at the end, before it is disposed.
        using var cancellation = new CancellationTokenSource();
        var processed = new List<DeviceStateChangeEvent>();
        int checks = 0;
        // The queue runs every 50 ms. The readiness check counts its calls and settles an event
        // once 500 ms have passed since the event's recorded time; the action records processed
        // events.
        var handler = new DeferredEventHandler<DeviceStateChangeEvent>(50,
            (e, time) => { Interlocked.Increment(ref checks); return DateTime.Now - time > TimeSpan.FromMilliseconds(500); },
            e => { lock (processed) processed.Add(e); }, cancellation.Token);
        var attached = new DeviceStateChangeEvent(DeviceType.Display, ConnectionStatus.Connected);

        // First add at t=0. The repeat at about 150 ms restarts the time, so at about 400 ms only
        // about 250 ms have passed and the event is still held, unprocessed.
        handler.AddEvent(attached);
        Thread.Sleep(150);
        // A repeat keeps one entry and restarts its time.
        handler.AddEvent(new DeviceStateChangeEvent(DeviceType.Display, ConnectionStatus.Connected));
        Thread.Sleep(250);
        Assert.True(handler.HasEvent(attached));
        lock (processed) Assert.Empty(processed);

        // Waits up to 3 s for the single processing, due about 500 ms after the repeat.
        Assert.True(SpinWait.SpinUntil(() => { lock (processed) return processed.Count == 1; }, 3000));
        // A processed event leaves the queue.
        Assert.False(handler.HasEvent(attached));
        // Two more cycles pass without a second run.
        Thread.Sleep(100);
        lock (processed) Assert.Single(processed);
        // One check per 50 ms cycle, not a busy spin.
        Assert.InRange(checks, 1, 60);

        // Cancel first, so the loop stops before `Dispose` releases the handler.
        cancellation.Cancel();
        handler.Dispose();
    }
}
