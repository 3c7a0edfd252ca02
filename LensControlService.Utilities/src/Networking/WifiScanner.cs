/*
 * Triggers a Wi-Fi network scan through the native WLAN API: it opens a client handle, enumerates
 * interfaces, requests a scan on the first listed interface's GUID, then frees the list and closes
 * the handle. It returns only whether the handle closed cleanly; it reads no scan results.
 */
using LensControlService.Interfaces;
using LensControlService.Utilities.Networking.Structs;
using System.Runtime.InteropServices;

namespace LensControlService.Utilities.Networking
{
    public class WifiScanner : IWifiScanner
    {
        [DllImport("wlanapi.dll")]
        private static extern int WlanOpenHandle(uint dwClientVersion, IntPtr pReserved, out uint pdwNegotiatedVersion, out IntPtr phClientHandle);

        [DllImport("wlanapi.dll")]
        private static extern int WlanEnumInterfaces(IntPtr hClientHandle, IntPtr pReserved, out IntPtr ppInterfaceList);

        [DllImport("wlanapi.dll")]
        private static extern int WlanScan(IntPtr hClientHandle, ref Guid pInterfaceGuid, IntPtr pDot11Ssid, IntPtr pIeData, IntPtr pReserved);

        [DllImport("wlanapi.dll")]
        private static extern void WlanFreeMemory(IntPtr pMemory);

        [DllImport("wlanapi.dll")]
        private static extern int WlanCloseHandle(IntPtr hClientHandle, IntPtr pReserved);

        public bool ScanForAvailableWifi()
        {
            const int WLAN_API_VERSION = 2;
            // A nonzero result is a failure code; nothing has been allocated yet, so it throws
            // without cleanup.
            if (WlanOpenHandle(WLAN_API_VERSION, IntPtr.Zero, out _, out var clientHandle) != 0)
            {
                throw new Exception("WlanOpenHandle failed.");
            }

            if (WlanEnumInterfaces(clientHandle, IntPtr.Zero, out var ifList) != 0)
            {
                var closeHandleResult = WlanCloseHandle(clientHandle, IntPtr.Zero);
                throw new Exception("WlanEnumInterfaces failed. CloseHandleResult: " + closeHandleResult);
            }

            // The native list is copied into a managed struct, and the GUID comes from its first
            // entry.
            var list = Marshal.PtrToStructure<WLAN_INTERFACE_INFO_LIST>(ifList);
            var guid = list.interfaceInfo0.interfaceGuid;
            if (WlanScan(clientHandle, ref guid, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero) != 0)
            {
                // Frees the list and closes the handle before throwing so neither is left open.
                WlanFreeMemory(ifList);
                WlanCloseHandle(clientHandle, IntPtr.Zero);
                throw new Exception("WlanScan failed.");
            }

            WlanFreeMemory(ifList);

            return WlanCloseHandle(clientHandle, IntPtr.Zero) == 0;
        }
    }
}
