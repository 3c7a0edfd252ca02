/*
 * Translates a Windows DevicePairingResultStatus into the PairingResultStatus enum from
 * LensControlService.Utilities.
 */
using LensControlService.BluetoothPairing;

namespace LensControlService.BluetoothPairing
{
    public static class PairingStatusesMapper
    {
        public static LensControlService.Utilities.PairingResultStatus ConvertOriginalToCustom(Windows.Devices.Enumeration.DevicePairingResultStatus original)
        {
            // Paired, NotPaired and AlreadyPaired map to the same names, PairingCanceled becomes
            // ConnectionSlow, and every other Windows status, such as AuthenticationFailure, falls
            // through to Failed.
            return original switch
            {
                Windows.Devices.Enumeration.DevicePairingResultStatus.Paired => LensControlService.Utilities.PairingResultStatus.Paired,
                Windows.Devices.Enumeration.DevicePairingResultStatus.NotPaired => LensControlService.Utilities.PairingResultStatus.NotPaired,
                Windows.Devices.Enumeration.DevicePairingResultStatus.AlreadyPaired => LensControlService.Utilities.PairingResultStatus.AlreadyPaired,
                Windows.Devices.Enumeration.DevicePairingResultStatus.PairingCanceled => LensControlService.Utilities.PairingResultStatus.ConnectionSlow,
                _ => LensControlService.Utilities.PairingResultStatus.Failed
            };
        }
    }
}
