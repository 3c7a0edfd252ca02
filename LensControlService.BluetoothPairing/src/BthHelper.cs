/*
 * Answers two separate Bluetooth readiness questions for this machine: whether a Bluetooth radio
 * is switched on, and whether the Windows service named bthserv is running.
 */
using LensControlService.BluetoothPairing;
using System.ServiceProcess;

namespace LensControlService.BluetoothPairing
{

    public class BthHelper : IBthHelper
    {
        public async Task<bool> GetBluetoothIsEnabledAsync()
        {
            var radios = await Windows.Devices.Radios.Radio.GetRadiosAsync();
            var radio = radios.FirstOrDefault(radio => radio.Kind == Windows.Devices.Radios.RadioKind.Bluetooth);
            // Only the first Bluetooth radio found is checked, and having none gives false.
            return radio != null && radio.State == Windows.Devices.Radios.RadioState.On;
        }
        public bool IsBthServiceRunning()
        {
            ServiceController[] scServices;
            scServices = ServiceController.GetServices();

            var bthserv = scServices.FirstOrDefault(x => x.ServiceName == "bthserv");
            // A missing service counts as not running rather than as an error.
            if (bthserv == null)
                return false;

            bool isRunning = bthserv.Status == ServiceControllerStatus.Running;
            return isRunning;
        }
    }
}
