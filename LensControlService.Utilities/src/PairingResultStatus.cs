namespace LensControlService.Utilities;

/// <summary>
/// The outcome of a Bluetooth pairing as the pair app tracks it: its own progress states, the
/// system results that PairingStatusesMapper passes on, and the connection failures.
/// </summary>
public enum PairingResultStatus
{
    NotTried,
    InProgress,
    Successful,
    Paired,
    NotPaired,
    AlreadyPaired,
    ConnectionSlow,
    Failed,
    ConnectError,
    ConnectionFailed,
    Disconnecting,
}
