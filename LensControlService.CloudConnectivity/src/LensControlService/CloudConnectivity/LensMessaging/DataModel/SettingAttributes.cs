namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

/// <summary>
/// The device setting a cloud schema property stands for. A name starting with an underscore
/// marks a property that is no setting of its own, such as an auto-mode flag.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class SettingNameAttribute(string name) : Attribute
{
    public string Name { get; } = name;
}

/// <summary>
/// Names the property of the same schema that holds this setting's auto-mode flag.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class AutoModeSettingAttribute(string autoModeSetting) : Attribute
{
    public string AutoModeSetting { get; } = autoModeSetting;
}

/// <summary> The camera's tracking speeds; the names are the device's values. </summary>
public enum CameraTrackingSpeed
{
    CameraTrackingSpeedSlow,
    CameraTrackingSpeedNormal,
    CameraTrackingSpeedFast,
}

/// <summary> The camera's frame sizes; the names are the device's values. </summary>
public enum FrameSize
{
    FrameSizeTight,
    FrameSizeMedium,
    FrameSizeWide,
}
