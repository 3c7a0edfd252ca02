/*
 * Exposes the current client's context as read-only values: the Context enum, its string
 * identifiers, its family and several boolean flags.
 */
namespace LensControlService.Interfaces.ClientContext;

public interface IClientContextProvider
{
    Context Context { get; }
    string ProxyAgent { get; }
    string AppName { get; }
    string Pid { get; }
    string Family { get; }
    bool IsRoom { get; }
    bool IsLensDesktop { get; }
    bool IncludeAllDevices{ get; }
}
