using LensControlService.Utilities;

namespace LensControlService.Events
{
    /// <summary>
    /// A device's call status changed; Source is the device, CallStatus one of DefinedCallStatus.
    /// </summary>
    public record DeviceCallConnectionStatusChanged : IEvent
    {
        public string Source { get; init; } = string.Empty;
        public string CallStatus { get; init; } = string.Empty;
    }
}

namespace LensControlService.Events.Events.CallControl
{
    /// <summary> A call event of a softphone, from the call-control app. </summary>
    public record CallEventReceived : IEvent
    {
        public string CallId { get; init; } = string.Empty;
        public string DeviceId { get; init; } = string.Empty;
        public CallStateName Name { get; init; }
    }
}
