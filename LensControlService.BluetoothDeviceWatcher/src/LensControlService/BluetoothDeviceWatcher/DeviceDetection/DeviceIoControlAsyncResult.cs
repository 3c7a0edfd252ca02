using System;
using System.Threading;

namespace LensControlService.BluetoothDeviceWatcher.DeviceDetection
{
    /// <summary>
    /// Represents an async result not connected to a WaitHandle. This is
    /// generally done for when using Native Overlapped instances that do not
    /// support the WaitHandle field.
    /// </summary>
    public class DeviceIoControlAsyncResult : IAsyncResult
    {
        /// <summary>
        /// Gets a value that indicates whether the asynchronous operation
        /// has completed.
        /// </summary>
        /// <returns>
        /// true if the operation is complete;
        /// otherwise, false.
        /// </returns>
        public bool IsCompleted { get; private set; }

        /// <summary>
        /// Gets the <see cref="T:System.Threading.WaitHandle"/> that is used to wait for an
        /// asynchronous operation to complete.
        /// </summary>
        /// <returns>
        /// A <see cref="T:System.Threading.WaitHandle"/> that is used to wait for an
        /// asynchronous operation to complete.
        /// </returns>
        public WaitHandle AsyncWaitHandle { get; private set; }

        /// <summary>
        /// Gets a user-defined object that qualifies or contains information about an
        /// asynchronous operation.
        /// </summary>
        /// <returns>
        /// A user-defined object that qualifies or contains information about an
        /// asynchronous operation.
        /// </returns>
        public object AsyncState { get; private set; }

        /// <summary>
        /// Gets a value that indicates whether the asynchronous operation completed synchronously.
        /// </summary>
        /// <returns>
        /// true if the asynchronous operation completed synchronously;
        /// otherwise, false.
        /// </returns>
        public bool CompletedSynchronously { get; private set; }

        /// <summary>
        /// Gets or sets the Request Id provided with IOCTL
        /// </summary>
        /// <value>
        /// Request Id
        /// </value>
        public int RequestId { get; set; }

        /// <summary>
        /// Gets or sets the Buffer attached to this IOCTL
        /// </summary>
        /// <value>
        /// Buffer.
        /// </value>
        public byte[] Buffer { get; set; } = Array.Empty<byte>();
    }
}
