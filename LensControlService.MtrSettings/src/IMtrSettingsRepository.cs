namespace LensControlService.MtrSettings;

/// <summary>
/// The MTR settings where they are kept: the camera-control plugin's registry key and files, and
/// the Teams Rooms account.
/// </summary>
public interface IMtrSettingsRepository
{
    string GetInstalledHPCCVersion();

    bool SetCameraControlEnabled(bool enabled);

    bool GetCameraControlEnabled();

    string GetCameraControlInstallPath();

    string GetMTRUserDisplayName();
}
