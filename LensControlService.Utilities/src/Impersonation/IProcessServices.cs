/*
 * Starts a process in the current user's context and reports success as a bool.
 */
namespace LensControlService.Utilities.Impersonation
{
    public interface IProcessServices
    {
        bool StartProcessAsCurrentUser(StartProcessAsCurrentUserArgs args);
    }
}
