namespace CallControl.Plugins;

/// <summary>
/// Call flags for one plugin. All reads, writes and Reset share one lock, so Reset is never seen
/// half done.
/// </summary>
public class CallStateInfo
{
    /// <summary>
    /// Each property locks on its own. Reading two flags in a row can still see a change made
    /// between the two reads.
    /// </summary>
    private readonly object stateLock = new object();

    private bool ringing;
    private bool inCall;
    private bool onHold;
    private bool muted;

    /// <summary>
    /// Encapsulates CallStateInfo
    /// Thread safe state info
    /// </summary>
    public bool Ringing
    {
        get
        {
            lock (stateLock)
            {
                return ringing;
            }
        }
        set
        {
            lock (stateLock)
            {
                ringing = value;
            }
        }
    }

    /// <summary>
    /// Encapsulates CallStateInfo
    /// Thread safe state info
    /// </summary>
    public bool InCall
    {
        get
        {
            lock (stateLock)
            {
                return inCall;
            }
        }
        set
        {
            lock (stateLock)
            {
                inCall = value;
            }
        }
    }

    /// <summary>
    /// Encapsulates CallStateInfo
    /// Thread safe state info
    /// </summary>
    public bool OnHold
    {
        get
        {
            lock (stateLock)
            {
                return onHold;
            }
        }
        set
        {
            lock (stateLock)
            {
                onHold = value;
            }
        }
    }

    /// <summary>
    /// Encapsulates CallStateInfo
    /// Thread safe state info
    /// </summary>
    public bool Muted
    {
        get
        {
            lock (stateLock)
            {
                return muted;
            }
        }
        set
        {
            lock (stateLock)
            {
                muted = value;
            }
        }
    }

    /// <summary>
    /// Resets all booleans information
    /// </summary>
    public void Reset()
    {
        // All four flags are cleared under one lock, so no reader sees some flags reset and others
        // not.
        lock (stateLock)
        {
            ringing = false;
            inCall = false;
            onHold = false;
            muted = false;
        }
    }
}
