/*
 * Declares a single scan for available Wi-Fi networks that reports its result as a bool.
 */
namespace LensControlService.Interfaces;

public interface IWifiScanner
{
    bool ScanForAvailableWifi();
}
