/*
 * Looks up a process by file name, terminates one by id, and starts an app.
 */
namespace LensControlService.MtrSettings.Monitor;

public interface IAppLauncher
{
    int GetProcessId(string fileName);

    bool Terminate(int processId);

    int Start(AppDetails appDetails, int sessionId = 0, bool runAsCurrentUser = false);
}
