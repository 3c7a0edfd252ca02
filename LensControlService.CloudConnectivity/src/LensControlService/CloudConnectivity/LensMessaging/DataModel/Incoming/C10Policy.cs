namespace LensControlService.CloudConnectivity.LensMessaging.DataModel.Incoming;

/// <summary>
/// A settings policy from the cloud: the devices it is for and, per schema, the values of the
/// settings it sets. Values are strings; a property that the payload leaves out stays null.
/// </summary>
public class C10Policy
{
    public PolicyInput? Input { get; set; }

    /// <summary> The Lens device ids of the devices the policy is for. </summary>
    public List<string> GetDeviceIds() => Input?.DeviceIds ?? [];
}

public class PolicyInput
{
    public List<string> DeviceIds { get; set; } = [];
    public PolicyCom? Com { get; set; }
}

public class PolicyCom
{
    public ValnenexPolicy? Valnenex { get; set; }
}

/// <summary> The policy's sections; each is applied on its own. </summary>
public class ValnenexPolicy
{
    public ManagementSchema? ManagementSchema { get; set; }
    public VideoPolicyUpdates? VideoPolicyUpdates { get; set; }
    public AudioPolicyUpdates? AudioPolicyUpdates { get; set; }
    public CustomPolicyUpdates? CustomPolicyUpdates { get; set; }
    public GeneralUpdateSchema? GeneralSettingsPolicyUpdate { get; set; }
    public DiagnosticsUpdateSchema? DiagnosticsPolicyUpdate { get; set; }
    public CallControlUpdate? CallControlUpdates { get; set; }
    public WirelessSettingsSchema? WirelessSettingsUpdate { get; set; }
    public DisplayPolicyUpdates? DisplayPolicyUpdates { get; set; }
    public MtrUpdate? MtrUpdate { get; set; }
}

/// <summary> Telemetry reporting. </summary>
public class ManagementSchema
{
    public bool? ReportsEnabled { get; set; }
    public string? ReportsServer { get; set; }
}

/// <summary> Camera settings, with the camera names of the values converted by the processor. </summary>
public class VideoPolicyUpdates
{
    [SettingName("Camera Tracking Mode")]
    public string? TrackingMode { get; set; }

    [SettingName("Camera Movement")]
    public string? CameraMovement { get; set; }

    [SettingName("Tracking Speed")]
    public string? TrackingSpeed { get; set; }

    [SettingName("Frame Size")]
    public string? FrameSize { get; set; }

    [SettingName("Maximum Zoom")]
    public string? MaximumZoom { get; set; }

    [SettingName("Anti-flicker (50Hz / 60Hz) solution")]
    public string? AntiFlicker { get; set; }

    [SettingName("Backlight Compensation")]
    public string? BacklightCompensation { get; set; }

    [SettingName("White Balance")]
    [AutoModeSetting(nameof(WhiteBalanceAutoMode))]
    public string? WhiteBalance { get; set; }

    [SettingName("__AutoModeSetting__")]
    public string? WhiteBalanceAutoMode { get; set; }

    public ValnenexPerimeterUpdate? ValnenexPerimeter { get; set; }
}

/// <summary> Headset audio settings. </summary>
public class AudioPolicyUpdates
{
    [SettingName("Mute Reminder")]
    public string? MuteReminder { get; set; }
}

// The sections below carry settings that the first commit's code does not name; they are read
// (and applied) as far as their properties go, which is none yet.
public class CustomPolicyUpdates;

public class GeneralUpdateSchema;

public class DiagnosticsUpdateSchema;

public class CallControlUpdate;

public class WirelessSettingsSchema;

public class ValnenexPerimeterUpdate;

public class DisplayPolicyUpdates;

/// <summary> The MTR application's settings; they are for the application, not a device. </summary>
public class MtrUpdate
{
    public MirivoUpdate? Mirivo { get; set; }
}

public class MirivoUpdate
{
    [SettingName("RoomControlPlugin")]
    public string? RoomControlPlugin { get; set; }
}
