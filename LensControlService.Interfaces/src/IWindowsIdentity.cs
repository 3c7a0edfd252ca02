/*
 * Exposes the current Windows identity and its name behind an interface.
 */
using System.Security.Principal;

namespace LensControlService.Interfaces;

public interface IWindowsIdentity
{
    string GetCurrentName { get; }

    WindowsIdentity GetCurrent();
}
