/*
 * Record that pairs a softphone process type with the identifier and display name of an audio
 * device.
 */
using CallControl.Plugins;

namespace CallControl.Softphones;

public record ActiveAudioDeviceOnSoftphone
{
    public SoftphoneProcessType softphone { get; init; }
    public string deviceId { get; init; } = string.Empty;
    public string deviceName { get; init; } = string.Empty;
}
