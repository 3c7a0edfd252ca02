/*
 * Starts a process as the current user from a single argument object and reports the outcome as a
 * bool.
 */
namespace LensControlService.Interfaces;

public interface IProcessServices
{
    bool StartProcessAsCurrentUser(StartProcessAsCurrentUserArgs args);
}
