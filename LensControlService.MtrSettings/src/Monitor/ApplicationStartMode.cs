namespace LensControlService.MtrSettings.Monitor;

/// <summary>
/// When an app is started: in an administrator's session, in a kiosk (non-administrator) session,
/// or always (System); SingleInstance keeps one instance in the session.
/// </summary>
[Flags]
public enum ApplicationStartMode
{
    OnAdmin = 1,
    OnKiosk = 2,
    System = 4,
    SingleInstance = 8
}
