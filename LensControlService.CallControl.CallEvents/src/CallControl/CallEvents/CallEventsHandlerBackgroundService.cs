using LensControlService.Events;
using LensControlService.Events.Data;
using LensControlService.Events.Events.CallControl;
using LensControlService.Utilities;

namespace LensControlService.CallControl.CallEvents;

/// <summary>
/// Handles the call events that reach the service: a softphone call's state, from the call-control
/// app, is passed on as the call status of its device, which the firmware updates read to wait for
/// the call's end. The device library's call-control notifications carry nothing the service reads,
/// so they are only logged.
/// </summary>
public sealed class CallEventsHandlerBackgroundService : EventHandlingBackgroundService
{
    public CallEventsHandlerBackgroundService(ILogger<CallEventsHandlerBackgroundService> logger, IBus eventBus)
        : base(logger, nameof(CallEventsHandlerBackgroundService), eventBus)
    {
        subscription.RegisterBlocking<CallEventReceived>(HandleCallEventReceived)
            .RegisterBlocking<CallStateUpdated>(LogCallControlEvent)
            .RegisterBlocking<PrimaryDeviceUpdated>(LogCallControlEvent)
            .RegisterBlocking<TwaEventOccurred>(LogCallControlEvent)
            .RegisterBlocking<AcousticIncidentOccurred>(LogCallControlEvent)
            .RegisterBlocking<LinkQualityEventOccurred>(LogCallControlEvent)
            .RegisterBlocking<ConversationAnalyticsEventOccurred>(LogCallControlEvent);
    }

    private void HandleCallEventReceived(CallEventReceived callEvent)
    {
        var callStatus = callEvent.Name switch
        {
            CallStateName.Active => DefinedCallStatus.Connected,
            CallStateName.Disconnected => DefinedCallStatus.Stopped,
            _ => DefinedCallStatus.Unknown,
        };

        logger.LogDebug("Call {CallId} on device {DeviceId} is {CallStatus}", callEvent.CallId, callEvent.DeviceId, callStatus);
        subscription.Publish(new DeviceCallConnectionStatusChanged { Source = callEvent.DeviceId, CallStatus = callStatus });
    }

    private void LogCallControlEvent(IEvent callControlEvent)
    {
        logger.LogDebug("Call control event from the device library: {CallControlEvent}", callControlEvent);
    }
}
