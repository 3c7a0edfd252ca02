/*
 * Declares the radio-on and Bluetooth service-running checks that BthHelper implements.
 */
using LensControlService.BluetoothPairing;

namespace LensControlService.BluetoothPairing
{
    public interface IBthHelper
    {
        Task<bool> GetBluetoothIsEnabledAsync();

        bool IsBthServiceRunning();
    }
}
