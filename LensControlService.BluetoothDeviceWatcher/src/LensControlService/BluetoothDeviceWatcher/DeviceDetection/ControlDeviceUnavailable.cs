using System.ComponentModel;

namespace LensControlService.BluetoothDeviceWatcher.DeviceDetection
{
    /// <summary>
    /// Exception thrown when no filter driver is present and so we cant connect
    /// </summary>
    internal class ControlDeviceUnavailable : Win32Exception
    {
        /// <summary>
        /// The code is passed to Win32Exception, which derives the message from it.
        /// </summary>
        public ControlDeviceUnavailable(int code)
            : base(code)
        {
        }
    }
}
