/*
 * Bridges a call controller's internal events and the SDK's internal commands to the TeamsEvent
 * and TeamsCommand enums. Initialize subscribes once to the controller's InternalEventReceived and
 * Shutdown unsubscribes, both under one lock so they pair up. Incoming internal events are
 * translated and raised on teamsEvent, while SendCommand translates outgoing commands and hands
 * them to the static SDK entry point.
 */
using CallControlSDK;
using CallControl.Softphones;

namespace CallControl.CallControlProvider;

public class TeamsApi : ITeamsApi
{
    public event Action<TeamsEvent>? teamsEvent;

    /// <summary>
    /// Guards initialized and callController so concurrent Initialize and Shutdown calls cannot
    /// subscribe twice or unsubscribe a controller that is being set.
    /// </summary>
    private readonly object initializedLock = new();
    private bool initialized;
    private ICallController? callController;

    public void Initialize(ICallController callController)
    {
        lock(initializedLock)
        {
            // A repeat call is ignored even when it passes a different controller, so the first
            // controller stays subscribed until Shutdown.
            if (initialized)
                return;

            this.callController = callController;
            // Shutdown removes this same method group, which detaches exactly this handler.
            callController.InternalEventReceived += InternalEventListener;
            initialized = true;
        }
    }

    public void Shutdown()
    {
        lock(initializedLock)
        {
            if (!initialized)
                return;

            if (callController != null)
            {
                callController.InternalEventReceived -= InternalEventListener;
                // Clearing the reference lets a later Initialize attach to a new controller.
                callController = null;
            }

            initialized = false;
        }
    }

    /// <summary>
    /// Goes through the static SDK call rather than the stored controller, so it does not check
    /// initialized and can run before Initialize.
    /// </summary>
    public void SendCommand(TeamsCommand command)
    {
        // Blocks the calling thread for about 200 ms before each command, so callers wait that
        // long even for commands that end up dropped.
        Task.Delay(200).Wait();
        
        InternalCommand internalCommand = InternalCommand.Invalid;

        // Example: TeamsCommand.HookOff becomes MocHookOff; any command outside these seven cases
        // keeps Invalid.
        switch (command)
        {
            case TeamsCommand.ExclusiveInc: internalCommand = InternalCommand.ExclusiveInc; break;
            case TeamsCommand.ExclusiveDec: internalCommand = InternalCommand.ExclusiveDec; break;
            case TeamsCommand.ExclusiveClear: internalCommand = InternalCommand.ExclusiveClear; break;
            case TeamsCommand.HookOff: internalCommand = InternalCommand.MocHookOff; break;
            case TeamsCommand.HookOn: internalCommand = InternalCommand.MocHookOn; break;
            case TeamsCommand.Flash: internalCommand = InternalCommand.MocFlash; break;
            case TeamsCommand.Reject: internalCommand = InternalCommand.Hid2Reject; break;
        }

        // Commands with no mapping stay Invalid and are dropped without any error.
        if (internalCommand != InternalCommand.Invalid)
            CallControlSDK.CallControl.SendInternalCommand(internalCommand);
    }

    /// <summary>
    /// Runs on whichever thread the controller raises InternalEventReceived on, and teamsEvent
    /// handlers run synchronously on that same thread.
    /// </summary>
    private void InternalEventListener(InternalEvent internalEvent)
    {
        // Unknown marks internal events with no mapping; they are filtered out below rather than
        // forwarded.
        TeamsEvent eventToRaise = TeamsEvent.Unknown;

        switch (internalEvent)
        {
            case InternalEvent.ExclusiveEnabled: eventToRaise = TeamsEvent.ExclusiveOn; break;
            case InternalEvent.ExclusiveDisabled: eventToRaise = TeamsEvent.ExclusiveOff; break;
            // Reverse of the command mapping. MirrorMuteOn and MirrorMuteOff become MuteOn and
            // MuteOff.
            case InternalEvent.MirrorHookOff: eventToRaise = TeamsEvent.HookOff; break;
            case InternalEvent.MirrorHookOn: eventToRaise = TeamsEvent.HookOn; break;
            case InternalEvent.MirrorRingOn: eventToRaise = TeamsEvent.RingOn; break;
            case InternalEvent.MirrorRingOff: eventToRaise = TeamsEvent.RingOff; break;
            case InternalEvent.MirrorHoldOn: eventToRaise = TeamsEvent.HoldOn; break;
            case InternalEvent.MirrorHoldOff: eventToRaise = TeamsEvent.HoldOff; break;
            case InternalEvent.MirrorMuteOn: eventToRaise = TeamsEvent.MuteOn; break;
            case InternalEvent.MirrorMuteOff: eventToRaise = TeamsEvent.MuteOff; break;
        }

        if (eventToRaise != TeamsEvent.Unknown)
        {
            // The null-conditional call makes raising with no subscribers a no-op.
            teamsEvent?.Invoke(eventToRaise);
        }
    }
}
