/*
 * Monitors the apps given to Initialize, raising events when one already runs, starts or stops,
 * and starts or stops them.
 */
namespace LensControlService.MtrSettings.Monitor;

public interface IAppMonitor
{
    event Action<AppDetails> EvtAppPreExists;
    event Action<AppDetails> EvtAppStarted;
    event Action<AppDetails> EvtAppStopped;

    void Initialize(IReadOnlyCollection<AppDetails> appDetailsCollection);

    void StartMonitoring();

    void Stop();

    void StartApplications();

    void StopApplication(string fileName);

    void StopApplications();
}
