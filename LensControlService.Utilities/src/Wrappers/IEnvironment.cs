/*
 * Wraps process termination so that exit calls can be replaced in tests.
 */
namespace LensControlService.Utilities.Wrappers
{
    public interface IEnvironment
    {
        void Exit(int exitCode);
    }
}
