/*
 * Walks one simulated display and its first camera through a read-and-write round. Each display
 * feature is printed as a JSON setting, and each visible camera setting is printed with its
 * limits. Brightness, input source and camera zoom are then written and read back. Any setting the
 * display passes to its callback is printed as a "notified" line.
 */
using DisplayManagerCore;
using DisplayManagerCore.Defines;
using DisplayManagerCore.Example;
using HP.ExternalDisplayControl;
using Newtonsoft.Json;

// One simulated display with its camera (the SDK stand-in), enumerated as the host would find it.
const string displayId = @"\\?\DISPLAY#SIM0001#5&1a2b3c4d&0&UID4352";
const string cameraPath = @"\\?\usb#vid_03f0&pid_06b5&mi_00#6&2b3c4d5e&0&0000#{e5323777-f976-4f5b-9b55-b94699c46e44}\global";
var display = new SimulatedDisplay(new DisplayControls(displayId, cameraPath), displayId, cameraPath,
    (id, setting) => Console.WriteLine($"  notified {id}: {setting.Name} = {setting.Value}"));
var camera = display.GetCameras()[0];
// Null properties are left out of the JSON, so each line shows only the fields a setting has.
var json = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };

Console.WriteLine($"Display {displayId}: settings and metadata");
foreach (var feature in display.Features.Values)
{
    Console.WriteLine("  " + JsonConvert.SerializeObject(DisplaySettingBuilder.CreateSetting(feature), json));
}
Console.WriteLine($"Camera {camera._deviceId}: settings");
foreach (var setting in camera.GetSettings().Where(s => s.DisplayMeta.Visible))
{
    var meta = setting.DisplayMeta;
    // Int settings show their range, enum settings their possible values, and other types nothing;
    // an int with RangeMin 0 and RangeMax 100 prints " (range 0..100)".
    string limits = setting.Type == "int" ? $" (range {meta.RangeMin}..{meta.RangeMax})" : setting.Type == "enum" ? $" (one of {string.Join(", ", meta.PossibleValues)})" : "";
    Console.WriteLine($"  {setting.Name} = {setting.Value}{limits}");
}

Console.WriteLine("Writes, read back from the feature and from the display:");
foreach (var (name, value) in new (FeatureName, object)[] { (FeatureName.Brightness, 35), (FeatureName.InputSource, "HDMI 2") })
{
    var feature = display.Features[name];
    bool written = feature.SetValue(value);
    // The write result, the feature's own value and the display's value are printed side by side,
    // so a refused write or a mismatch stands out.
    feature.GetFeatureValueFromDisplay(out object fromDisplay);
    Console.WriteLine($"  {feature.Label}: wrote {value} ({(written ? "ok" : "refused")}), read back {feature.GetValue()}, display holds {fromDisplay}");
}
string zoomLabel = "Display Camera Zoom";
bool zoomWritten = camera.SetFeatureValue(zoomLabel, 250);
camera.GetFeatureDefinition(DisplayManagerCore.DisplayCamera.CameraFeatureName.CameraZoom).GetFeatureValueFromDisplay(out object zoomOnCamera);
Console.WriteLine($"  {zoomLabel}: wrote 250 ({(zoomWritten ? "ok" : "refused")}), read back {camera.GetSetting(zoomLabel).Value}, camera holds {zoomOnCamera}");

camera.Dispose();
