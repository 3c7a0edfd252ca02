namespace LensControlService.CallControl.InCallStateHandling;

/// <summary>
/// Indexes the source of the In Call status updates.
/// </summary>
public enum InCallStatusSource
{
    /// <summary>
    /// Specifies the Bluetooth source.
    /// </summary>
    Bluetooth,

    /// <summary>
    /// Specifies the soft phone source.
    /// </summary>
    CallControl,

    /// <summary>
    /// Specifies the RoH source.
    /// </summary>
    RestOverHID
}
