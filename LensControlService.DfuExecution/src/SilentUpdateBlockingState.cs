using Microsoft.Extensions.Logging;

namespace LensControlService.DfuExecution
{
    /// <summary>
    /// Implementation of ISilentUpdateBlockingState that tracks various operations
    /// that should block silent updates from proceeding.
    /// </summary>
    public sealed class SilentUpdateBlockingState : ISilentUpdateBlockingState
    {
        private readonly ILogger<SilentUpdateBlockingState> logger;
        /// <summary>
        /// Guards all three flags so a reader never sees a half-applied change.
        /// </summary>
        private readonly object stateLock = new object();
        
        // Individual blocking states
        private bool inCall = false;
        private bool deviceDfuInProgress = false;
        private bool lensDesktopUpdateInProgress = false;
        
        /// <summary>
        /// Event raised when silent updates become unblocked.
        /// </summary>
        public event Action? BlockingStateChanged;
        
        /// <summary>
        /// Gets whether any operation is currently blocking silent updates.
        /// </summary>
        public bool IsBlocked
        {
            get
            {
                lock (stateLock)
                {
                    // Blocked while any one of the three operations is active; each flag is
                    // cleared on its own.
                    return inCall || deviceDfuInProgress || lensDesktopUpdateInProgress;
                }
            }
        }
        
        /// <summary>
        /// Gets whether the host is currently in an active call.
        /// </summary>
        public bool IsInCall
        {
            get
            {
                lock (stateLock)
                {
                    return inCall;
                }
            }
        }
        
        /// <summary>
        /// Gets whether a device DFU (firmware update) is currently in progress.
        /// </summary>
        public bool IsDeviceDfuInProgress
        {
            get
            {
                lock (stateLock)
                {
                    return deviceDfuInProgress;
                }
            }
        }
        
        /// <summary>
        /// Gets whether a Lens Desktop update handshake is in progress.
        /// </summary>
        public bool IsLensDesktopUpdateInProgress
        {
            get
            {
                lock (stateLock)
                {
                    return lensDesktopUpdateInProgress;
                }
            }
        }
        
        public SilentUpdateBlockingState(ILogger<SilentUpdateBlockingState> logger)
        {
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }
        
        /// <summary>
        /// Sets the current in-call status.
        /// </summary>
        public void SetInCallStatus(bool inCallStatus)
        {
            bool stateChanged = false;
            bool wasBlocked;
            bool nowBlocked;
            
            // Before, change and after are captured under one lock so the unblock check sees a
            // consistent transition.
            lock (stateLock)
            {
                wasBlocked = IsBlockedUnsafe();
                stateChanged = inCall != inCallStatus;
                inCall = inCallStatus;
                nowBlocked = IsBlockedUnsafe();
            }
            
            // Repeating the current value logs nothing and raises nothing.
            if (stateChanged)
            {
                if (inCallStatus)
                {
                    logger.LogInformation("[SilentUpdate] Call started - silent updates will be postponed");
                }
                else
                {
                    logger.LogInformation("[SilentUpdate] Call ended - silent updates can proceed");
                }
                
                // Raise event only if updates became unblocked
                if (wasBlocked && !nowBlocked)
                {
                    // Raised outside the lock so a handler can read IsBlocked or call a setter
                    // without deadlocking.
                    RaiseBlockingStateChanged();
                }
            }
        }
        
        /// <summary>
        /// Sets the device DFU in-progress status.
        /// </summary>
        public void SetDeviceDfuInProgress(bool inProgress)
        {
            bool stateChanged = false;
            bool wasBlocked;
            bool nowBlocked;
            
            lock (stateLock)
            {
                wasBlocked = IsBlockedUnsafe();
                stateChanged = deviceDfuInProgress != inProgress;
                deviceDfuInProgress = inProgress;
                nowBlocked = IsBlockedUnsafe();
            }
            
            if (stateChanged)
            {
                if (inProgress)
                {
                    logger.LogInformation("[SilentUpdate] Device DFU started - silent updates will be postponed");
                }
                else
                {
                    logger.LogInformation("[SilentUpdate] Device DFU completed - silent updates can proceed");
                }
                
                // Raise event only if updates became unblocked
                if (wasBlocked && !nowBlocked)
                {
                    RaiseBlockingStateChanged();
                }
            }
        }
        
        /// <summary>
        /// Sets the Lens Desktop update in-progress status.
        /// </summary>
        public void SetLensDesktopUpdateInProgress(bool inProgress)
        {
            bool stateChanged = false;
            bool wasBlocked;
            bool nowBlocked;
            
            lock (stateLock)
            {
                wasBlocked = IsBlockedUnsafe();
                stateChanged = lensDesktopUpdateInProgress != inProgress;
                lensDesktopUpdateInProgress = inProgress;
                nowBlocked = IsBlockedUnsafe();
            }
            
            if (stateChanged)
            {
                if (inProgress)
                {
                    logger.LogInformation("[SilentUpdate] Lens Desktop update started - silent updates will be postponed");
                }
                else
                {
                    logger.LogInformation("[SilentUpdate] Lens Desktop update completed - silent updates can proceed");
                }
                
                // Raise event only if updates became unblocked
                if (wasBlocked && !nowBlocked)
                {
                    RaiseBlockingStateChanged();
                }
            }
        }
        
        /// <summary>
        /// Internal unsafe method to check blocking state (must be called within lock)
        /// </summary>
        private bool IsBlockedUnsafe()
        {
            return inCall || deviceDfuInProgress || lensDesktopUpdateInProgress;
        }
        
        /// <summary>
        /// Raises the BlockingStateChanged event with exception handling.
        /// </summary>
        private void RaiseBlockingStateChanged()
        {
            try
            {
                // A handler's exception is logged and swallowed so it cannot fail the setter that
                // triggered it; later subscribers in the invocation list are skipped.
                BlockingStateChanged?.Invoke();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[SilentUpdate] Error in BlockingStateChanged event handler");
            }
        }
    }
}
