/*
 * Triggers a Wi-Fi scan and reports whether it succeeded.
 */
namespace LensControlService.Utilities.Networking
{
    public interface IWifiScanner
    {
        bool ScanForAvailableWifi();
    }
}
