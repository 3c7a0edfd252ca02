/*
 * Backs IOverlappedWrapper with System.Threading.Overlapped, so completions of a handle bound here
 * run on the thread pool.
 */
using System.Runtime.InteropServices;

namespace LensControlService.BluetoothDeviceWatcher.DeviceDetection
{
    /// <summary>
    /// The thread pool's overlapped I/O; the request travels as the overlapped's async result.
    /// </summary>
    public class OverlappedWrapper : IOverlappedWrapper
    {
        public void BindHandle(SafeHandle handle) => ThreadPool.BindHandle(handle);

        public unsafe nint Pack(DeviceIoControlAsyncResult request, Action<uint, uint, DeviceIoControlAsyncResult> completed)
        {
            var overlapped = new Overlapped { AsyncResult = request };
            return (nint)overlapped.Pack((errorCode, numBytes, native) =>
            {
                var finished = (DeviceIoControlAsyncResult)Overlapped.Unpack(native).AsyncResult;
                // Freeing unpins request.Buffer before the callback runs; the callback reads the
                // data through the managed request.
                Overlapped.Free(native);
                completed(errorCode, numBytes, finished);
            }, request.Buffer);
        }

        /// <summary>
        /// For a request whose start failed, no completion runs, so this is the only place its
        /// overlapped is freed.
        /// </summary>
        public unsafe void Free(nint overlapped) => Overlapped.Free((NativeOverlapped*)overlapped);
    }
}
