using System.Runtime.InteropServices;

namespace LensControlService.BluetoothDeviceWatcher.DeviceDetection
{
    /// <summary>
    /// Native overlapped structures for device I/O requests: a request's buffer stays pinned until
    /// its completion, which is reported on the thread pool.
    /// </summary>
    public interface IOverlappedWrapper
    {
        void BindHandle(SafeHandle handle);

        /// <summary>
        /// The native overlapped of the request; completed gets the error code, the bytes
        /// transferred and the request, after the overlapped is freed.
        /// </summary>
        nint Pack(DeviceIoControlAsyncResult request, Action<uint, uint, DeviceIoControlAsyncResult> completed);

        /// <summary>
        /// Frees the overlapped of a request that did not start.
        /// </summary>
        void Free(nint overlapped);
    }
}
