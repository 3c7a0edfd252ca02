using Microsoft.Win32.SafeHandles;

namespace LensControlService.BluetoothDeviceWatcher.DeviceDetection
{
    /// <summary>
    /// The Windows trace-session and device I/O calls; each returns the native result.
    /// </summary>
    public interface IInterop
    {
        uint CallStartTrace(out ulong session, string sessionName, ref Interop.EventTraceProperties properties);

        /// <summary>
        /// enable 1 turns the provider on in the session at the level, 0 turns it off.
        /// </summary>
        uint CallEnableTrace(ulong session, in Guid provider, uint enable, byte level);

        uint CallControlTrace(ulong session, string sessionName, ref Interop.EventTraceProperties properties, uint controlCode);

        int CallGetLastPInvokeError();

        /// <summary>
        /// Opens a device for overlapped reading and writing; the handle is invalid when it is absent.
        /// </summary>
        SafeFileHandle CallCreateFile(string devicePath);

        bool CallDeviceIoControl(SafeFileHandle device, uint ioControlCode, nint outBuffer, uint outBufferSize, nint overlapped);

        /// <summary>
        /// Cancels every request pending on the device.
        /// </summary>
        bool CallCancelIoEx(SafeFileHandle device);
    }
}
