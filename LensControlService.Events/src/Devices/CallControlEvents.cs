namespace LensControlService.Events
{
    // The call-control notifications of the device library; their payloads are read from the
    // library's JSON.

    /// <summary>
    /// A device's audio limiter was active; the thresholds and levels are in dB, the durations in
    /// the device's units.
    /// </summary>
    public record AcousticIncidentOccurred : IEvent
    {
        public string DevicePath { get; init; } = string.Empty;
        public int DurationThreshold { get; init; }
        public int ActiveLimiters { get; init; }
        public int Duration { get; init; }
        public float GainThreshold { get; init; }
        public float PreLimiterSplEstimate { get; init; }
        public float PostLimiterSplEstimate { get; init; }
        public string EventTime { get; init; } = string.Empty;
    }

    public record PrimaryDeviceUpdated : IEvent;

    public record TwaEventOccurred : IEvent;

    public record CallStateUpdated : IEvent;

    public record LinkQualityEventOccurred : IEvent;

    public record ConversationAnalyticsEventOccurred : IEvent;

    /// <summary> Whether a softphone reports a call. </summary>
    public record SoftphoneInCallUpdated : IEvent
    {
        public bool InCall { get; init; }
    }
}

namespace LensControlService.Events.Events.CallControl
{
    /// <summary>
    /// Acoustic event reporting settings for the device at DevicePath, passed on to the device
    /// library as they are.
    /// </summary>
    public record AERSSettingsReceived : IEvent
    {
        public string DevicePath { get; init; } = string.Empty;
        public object? Settings { get; init; }
    }
}
