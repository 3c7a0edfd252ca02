/*
 * Declares a single Detect call that returns nothing to the caller.
 */
namespace LensControlService.Interfaces.Proxy;

public interface IProxyDetector
{
    void Detect();
}
