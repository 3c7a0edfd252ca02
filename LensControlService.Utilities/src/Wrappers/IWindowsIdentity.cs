/*
 * Wraps the current Windows identity and its name.
 */
using System.Security.Principal;

namespace LensControlService.Utilities.Wrappers
{
    public interface IWindowsIdentity
    {
        string GetCurrentName { get; }
        WindowsIdentity GetCurrent();
    }
}
