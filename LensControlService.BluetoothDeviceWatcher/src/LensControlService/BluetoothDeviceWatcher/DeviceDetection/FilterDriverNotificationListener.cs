using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using Microsoft.Win32.SafeHandles;

namespace LensControlService.BluetoothDeviceWatcher.DeviceDetection
{
    /// <summary>
    /// Reads the pair filter driver's notifications from its control device: one request at a time
    /// stays pending until a Bluetooth device asks to pair, and its 9-byte payload names the device.
    /// The driver's events are traced while listening.
    /// </summary>
    public sealed class FilterDriverNotificationListener : IFilterDriverNotificationListener
    {
        /// <summary>
        /// The control device the pair filter driver creates, and the request that waits for its
        /// next notification (a buffered request of an unknown-type device, function 0x800). The
        /// driver is not part of this repository; these follow its name here.
        /// </summary>
        private const string ControlDevicePath = @"\\.\HpPairControl";
        private const uint IoctlWaitForPairingNotification = (0x22 << 16) | (0x800 << 2);
        private const int ErrorIoPending = 997;
        private const uint ErrorOperationAborted = 995;

        private readonly ILogger<FilterDriverNotificationListener> logger;
        private readonly IInterop interop;
        private readonly IOverlappedWrapper overlappedWrapper;
        private readonly IEtlLogger etlLogger;
        private readonly CancellationTokenSource stopping = new();
        private SafeFileHandle device;

        public event Action<DetectedBluetoothDevice> DeviceInitiatedPairing;

        public FilterDriverNotificationListener(ILogger<FilterDriverNotificationListener> logger, IInterop interop,
            IOverlappedWrapper overlappedWrapper, IEtlLogger etlLogger)
        {
            this.logger = logger;
            this.interop = interop;
            this.overlappedWrapper = overlappedWrapper;
            this.etlLogger = etlLogger;
        }

        public Task StartFilterDriverListener() => Task.Run(ListenAsync);

        public void StopFilterDriverListener(CancellationToken cancellationToken)
        {
            stopping.Cancel();
        }

        public void Dispose()
        {
            device?.Dispose();
            stopping.Dispose();
        }

        private async Task ListenAsync()
        {
            etlLogger.Start();
            try
            {
                device = interop.CallCreateFile(ControlDevicePath);
                if (device.IsInvalid)
                {
                    throw new ControlDeviceUnavailable(interop.CallGetLastPInvokeError());
                }

                overlappedWrapper.BindHandle(device);
                logger.LogInformation("Listening to the pair filter driver");
                for (var requestId = 1; !stopping.IsCancellationRequested; requestId++)
                {
                    var reading = ReadNotificationAsync(requestId);
                    byte[] payload;
                    // Stopping cancels the pending request, which then completes as aborted.
                    using (stopping.Token.Register(() => interop.CallCancelIoEx(device)))
                    {
                        payload = await reading;
                    }

                    var detected = new DetectedBluetoothDevice(PayloadProcessor.MacAddressFromPayload(payload),
                        PayloadProcessor.DeviceIdFromPayload(payload), PayloadProcessor.DeviceBluetoothTypeFromPayload(payload));
                    if (string.IsNullOrEmpty(detected.macAddress))
                    {
                        logger.LogWarning("The pair filter driver sent a notification of {Length} bytes without a device", payload.Length);
                        continue;
                    }

                    DeviceInitiatedPairing?.Invoke(detected);
                }
            }
            catch (ControlDeviceUnavailable e)
            {
                logger.LogWarning("The pair filter driver is not present ({Message}); devices asking to pair are not watched", e.Message);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception e)
            {
                logger.LogError(e, "Listening to the pair filter driver failed");
            }
            finally
            {
                etlLogger.Stop();
            }
        }

        private Task<byte[]> ReadNotificationAsync(int requestId)
        {
            var completion = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
            var request = new DeviceIoControlAsyncResult
            {
                RequestId = requestId,
                Buffer = new byte[PayloadProcessor.HpPairNotificationBufferSize],
            };
            var overlapped = overlappedWrapper.Pack(request, (errorCode, numBytes, finished) =>
            {
                if (errorCode == ErrorOperationAborted)
                {
                    completion.TrySetCanceled();
                }
                else if (errorCode != 0)
                {
                    completion.TrySetException(new Win32Exception((int)errorCode));
                }
                else
                {
                    completion.TrySetResult(finished.Buffer.AsSpan(0, (int)numBytes).ToArray());
                }
            });

            // The buffer is pinned with the overlapped until the request completes; a request that
            // completes at once still reports through the completion.
            if (!interop.CallDeviceIoControl(device, IoctlWaitForPairingNotification,
                    Marshal.UnsafeAddrOfPinnedArrayElement(request.Buffer, 0), (uint)request.Buffer.Length, overlapped))
            {
                var error = interop.CallGetLastPInvokeError();
                if (error != ErrorIoPending)
                {
                    overlappedWrapper.Free(overlapped);
                    throw new Win32Exception(error);
                }
            }

            return completion.Task;
        }
    }
}
