/*
 * MediaCaptureMicrophoneController tracks one device and at most one open capture. Connect records
 * the device, and Open opens the capture for it. Close releases the capture, and Disconnect closes
 * it and forgets the device. Every step runs under microphoneLock, and Open only acts after
 * Connect has supplied a device.
 */
using CallControl.Plugins;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using Windows.Devices.Enumeration;
using Windows.Media.Capture;

namespace CallControlProvider.CallControllers
{
    /// <summary>
    /// Keeps the connected headset's microphone open through a communications MediaCapture while calls exist, so
    /// the system keeps the headset's call audio link up. Failures are logged: calls go on without it.
    /// </summary>
    internal sealed class MediaCaptureMicrophoneController : IMicrophoneController
    {
        private readonly ILogger<MediaCaptureMicrophoneController> logger;
        private readonly object microphoneLock = new object();
        /// <summary>
        /// Set by Connect and cleared by Disconnect. Open returns at once while it is null.
        /// </summary>
        private IDevice? device;
        /// <summary>
        /// Assigned only after InitializeAsync has completed, so non-null means the microphone is
        /// open.
        /// </summary>
        private MediaCapture? mediaCapture;

        public MediaCaptureMicrophoneController(ILogger<MediaCaptureMicrophoneController> logger)
        {
            this.logger = logger;
        }

        public void Connect(IDevice device)
        {
            lock (microphoneLock)
            {
                this.device = device;
            }
        }

        public void Disconnect()
        {
            lock (microphoneLock)
            {
                // Closing first releases any open capture before the device it belongs to is
                // forgotten. The nested lock in Close is the same monitor, which the same thread
                // may re-enter.
                Close();
                device = null;
            }
        }

        public void Open()
        {
            lock (microphoneLock)
            {
                // Repeated Open calls keep the existing capture instead of opening a second one.
                if (mediaCapture != null || device == null)
                {
                    return;
                }

                try
                {
                    // The capture device is the system's audio capture interface whose id holds the endpoint id.
                    var endpointId = device.GetId();
                    // Blocks on the async device lookup while holding the lock. When several
                    // capture ids contain the endpoint id (compared case-insensitively), the first
                    // in enumeration order is used.
                    var captureDevice = DeviceInformation.FindAllAsync(DeviceClass.AudioCapture).AsTask().GetAwaiter().GetResult()
                        .FirstOrDefault(d => d.Id.Contains(endpointId, StringComparison.OrdinalIgnoreCase));
                    if (captureDevice == null)
                    {
                        logger.LogWarning("Open() - No capture device for {Device}.", device.GetDeviceInterfaceFriendlyName());
                        return;
                    }

                    var capture = new MediaCapture();
                    capture.InitializeAsync(new MediaCaptureInitializationSettings
                    {
                        AudioDeviceId = captureDevice.Id,
                        StreamingCaptureMode = StreamingCaptureMode.Audio,
                        MediaCategory = MediaCategory.Communications,
                    }).AsTask().GetAwaiter().GetResult();
                    // Because the field is set only here, a failed initialization leaves it null
                    // and a later Open tries again.
                    mediaCapture = capture;
                    logger.LogInformation("Open() - Microphone of {Device} opened.", device.GetDeviceInterfaceFriendlyName());
                }
                catch (Exception ex)
                {
                    // Lookup and initialization errors are logged and swallowed; the caller sees
                    // no exception.
                    logger.LogError(ex, "Open() - Opening the microphone failed.");
                }
            }
        }

        public void Close()
        {
            lock (microphoneLock)
            {
                // With nothing open this only resets an already null field.
                mediaCapture?.Dispose();
                mediaCapture = null;
            }
        }

        public void Dispose()
        {
            Disconnect();
        }
    }
}
