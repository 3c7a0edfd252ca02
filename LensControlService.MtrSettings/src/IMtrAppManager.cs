/*
 * Declares setup, session-start, setting-change, stop and restart calls for one manager.
 */
namespace LensControlService.MtrSettings;

public interface IMtrAppManager
{
    void Initialize();

    void SessionStarted();

    void AppSettingsChanged(string settingName);

    void Stop();

    void RestartHPCC();
}
