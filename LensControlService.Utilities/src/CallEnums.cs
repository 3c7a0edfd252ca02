namespace LensControlService.Utilities;

/// <summary> The state of a softphone call, as reported in call events. </summary>
public enum CallStateName
{
    Unknown,
    Active,
    Disconnected,
}

/// <summary> Whether the call was received or placed. </summary>
public enum CallDirection
{
    Unknown,
    Incoming,
    Outgoing,
}

/// <summary> The kind of line the call is on; softphones don't report it. </summary>
public enum CallLineType
{
    Unknown,
}

/// <summary> What the user did to the call; softphones don't report it. </summary>
public enum CallUserAction
{
    Unknown,
}
