using Microsoft.Extensions.Logging;
using NAudio.CoreAudioApi;
using System;

namespace CallControlProvider
{
    /// <summary>
    /// This class encapsulates volume controls for a specific Audio device.
    /// It maintains its own MMDeviceEnumerator and current default device,
    /// ensuring all volume operations target the renderer
    /// </summary>
    internal class VolumeController : IDisposable
    {
        /// <summary>
        /// Initializes a new instance of the VolumeController class with the specified logger.
        /// Sets up the MMDeviceEnumerator and refreshes the default device for volume control.
        /// </summary>
        /// <param name="logger">The logger used to record diagnostic and error information related to volume operations.</param>
        public VolumeController(ILogger logger)
        {
            this.logger = logger;

            // Create device enumerator and get initial default device
            deviceEnumerator = new MMDeviceEnumerator();
            // The constructor primes defaultDevice once. If this lookup fails, the error is only
            // logged and defaultDevice stays null, so construction never throws.
            RefreshDefaultDevice();
        }

        /// <summary>
        /// Sets the name of the audio device attached to the SDK.
        /// </summary>
        /// <param name="sdkAttachedDeviceName">A string containing the name of the SDK-attached audio device.</param>
        public void SetSdkAttachedDeviceName(string sdkAttachedDeviceName)
        {
            // This takes the same lock as VolumeUp and VolumeDown, so a step never compares
            // against a half-replaced name.
            lock (volumeLock)
            {
                this.sdkAttachedDeviceName = sdkAttachedDeviceName;
            }
        }

        /// <summary>
        /// Gets the name of the audio device attached to the SDK.
        /// </summary>
        /// <returns>A string containing the name of the audio device as reported by the SDK. Returns an empty string if no device is
        /// attached.</returns>
        public string GetSdkAttachedDeviceName()
        {
            lock (volumeLock)
            {
                return sdkAttachedDeviceName;
            }
        }

        /// <summary>
        /// Increases the system playback volume by one step, as if the volume-up hardware button was pressed.
        /// </summary>
        public void VolumeUp()
        {
            lock (volumeLock)
            {
                try
                {
                    // The default output is looked up again on every step because the user or the
                    // system may have switched it since the last call. The previous MMDevice is
                    // disposed inside RefreshDefaultDevice.
                    RefreshDefaultDevice();

                    // This is null when RefreshDefaultDevice failed, for example when no render
                    // endpoint is present.
                    if (defaultDevice == null)
                    {
                        if (logger.IsEnabled(LogLevel.Warning))
                        {
                            logger.LogWarning("VolumeUp(): Default device is null");
                        }
                        return;
                    }

                    // The step only applies when the default output is the SDK-attached headset.
                    // The string comparison is ordinal and case-sensitive, so the stored name must
                    // match DeviceFriendlyName exactly.
                    if (sdkAttachedDeviceName != defaultDevice.DeviceFriendlyName)
                    {
                        if (logger.IsEnabled(LogLevel.Warning))
                        {
                            logger.LogWarning("VolumeUp(): Device name mismatch. Expected: " + defaultDevice.DeviceFriendlyName +
                                ", Provided: " + sdkAttachedDeviceName);
                        }
                        return;
                    }

                    // Get current volume level and max possible level
                    float currentLevel = defaultDevice.AudioEndpointVolume.MasterVolumeLevel;
                    // Example: at -10 dB the new level is -8 dB. At -1 dB with a 0 dB maximum it
                    // is clamped to 0 dB, and at 0 dB nothing is written.
                    float maxLevel = defaultDevice.AudioEndpointVolume.VolumeRange.MaxDecibels;

                    // Calculate the new volume level, capped at the maximum
                    float newVolume = Math.Min(currentLevel + VOLUME_STEP_DB, maxLevel);

                    // Only set if we need to change the volume
                    if (currentLevel < newVolume)
                    {
                        // The level is written in decibels, not as a scalar. One step is therefore
                        // a fixed 2 dB change, whatever the device's range.
                        defaultDevice.AudioEndpointVolume.MasterVolumeLevel = newVolume;

                        // Calculate percentages for logging
                        float oldPercent = ConvertDBToPercent(currentLevel);
                        // The percentages are only for the log line. With a range of -60 to 0 dB,
                        // -30 dB gives 0.5, which the P0 format prints as 50 %.
                        float newPercent = ConvertDBToPercent(newVolume);

                        if (logger.IsEnabled(LogLevel.Information))
                        {
                            logger.LogInformation($"VolumeUp(): Volume increased from {currentLevel:F1} dB ({oldPercent:P0}) to {newVolume:F1} dB ({newPercent:P0})");
                        }
                    }
                    else
                    {
                        if (logger.IsEnabled(LogLevel.Debug))
                        {
                            logger.LogDebug($"VolumeUp(): Already at maximum volume ({currentLevel:F1} dB)");
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (logger.IsEnabled(LogLevel.Error))
                    {
                        logger.LogError($"VolumeUp() exception: {ex}");
                    }
                }
            }
        }

        /// <summary>
        /// Decreases the system playback volume by one step, as if the volume-down hardware button was pressed.
        /// </summary>
        public void VolumeDown()
        {
            lock (volumeLock)
            {
                try
                {
                    // As in VolumeUp, the lookup is repeated so the step targets whatever is the
                    // default output right now.
                    RefreshDefaultDevice();

                    if (defaultDevice == null)
                    {
                        if (logger.IsEnabled(LogLevel.Warning))
                        {
                            logger.LogWarning("VolumeDown(): Default device is null");
                        }
                        return;
                    }

                    // Same exact-name rule as VolumeUp. A mismatch leaves the volume untouched.
                    if (sdkAttachedDeviceName != defaultDevice.DeviceFriendlyName)
                    {
                        if (logger.IsEnabled(LogLevel.Warning))
                        {
                            logger.LogWarning("VolumeDown(): Device name mismatch. Expected: " + defaultDevice.DeviceFriendlyName +
                                ", Provided: " + sdkAttachedDeviceName);
                        }
                        return;
                    }

                    // Get current volume level and min possible level
                    float currentLevel = defaultDevice.AudioEndpointVolume.MasterVolumeLevel;
                    // Example: at -50 dB with a -60 dB minimum the new level is -52 dB. At -59 dB
                    // it clamps to -60 dB, and at -60 dB nothing is written.
                    float minLevel = defaultDevice.AudioEndpointVolume.VolumeRange.MinDecibels;

                    // Calculate the new volume level, capped at the minimum
                    float newVolume = Math.Max(currentLevel - VOLUME_STEP_DB, minLevel);

                    // Only set if we need to change the volume
                    if (currentLevel > newVolume)
                    {
                        defaultDevice.AudioEndpointVolume.MasterVolumeLevel = newVolume;

                        // Calculate percentages for logging
                        float oldPercent = ConvertDBToPercent(currentLevel);
                        float newPercent = ConvertDBToPercent(newVolume);

                        if (logger.IsEnabled(LogLevel.Information))
                        {
                            logger.LogInformation($"VolumeDown(): Volume decreased from {currentLevel:F1} dB ({oldPercent:P0}) to {newVolume:F1} dB ({newPercent:P0})");
                        }
                    }
                    else
                    {
                        if (logger.IsEnabled(LogLevel.Debug))
                        {
                            logger.LogDebug($"VolumeDown(): Already at minimum volume ({currentLevel:F1} dB)");
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (logger.IsEnabled(LogLevel.Error))
                    {
                        logger.LogError($"VolumeDown() exception: {ex}");
                    }
                }
            }
        }

        /// <summary>
        /// Gets the current volume level of the device as a scalar between 0.0 (minimum) and 1.0 (maximum).
        /// Returns 0 if the volume cannot be retrieved.
        /// </summary>
        public float GetCurrentVolume()
        {
            lock (volumeLock)
            {
                try
                {
                    RefreshDefaultDevice();

                    // This reads the device's scalar level, 0.0 to 1.0. A result of 0 is the same
                    // whether the volume is at minimum, no device was found or the read failed.
                    return defaultDevice?.AudioEndpointVolume.MasterVolumeLevelScalar ?? 0f;
                }
                catch (Exception ex)
                {
                    if (logger.IsEnabled(LogLevel.Error))
                    {
                        logger.LogError($"GetCurrentVolume() exception: {ex}");
                    }
                    return 0f;
                }
            }
        }

        /// <summary>
        /// Converts a volume level in decibels (dB) to a percentage value representing its position within
        /// the device's supported volume range.
        /// </summary>
        /// <param name="volumeDB">The volume level in decibels to convert. Values outside the device's supported range will be clamped to the nearest valid
        /// value.</param>
        private float ConvertDBToPercent(float volumeDB)
        {
            try
            {
                // This is only called from inside volumeLock in VolumeUp and VolumeDown, so
                // defaultDevice cannot be swapped mid-conversion.
                if (defaultDevice == null)
                {
                    return 0;
                }

                // Get the device's supported range
                float minLevel = defaultDevice.AudioEndpointVolume.VolumeRange.MinDecibels;
                // The result is a linear fraction of the dB range, not a perceived-loudness
                // percentage.
                float maxLevel = defaultDevice.AudioEndpointVolume.VolumeRange.MaxDecibels;

                // Clamp to that range just to be safe
                volumeDB = Math.Clamp(volumeDB, minLevel, maxLevel);

                // Explicitly calculate the percentage with clear formula
                float percentageValue = (volumeDB - minLevel) / (maxLevel - minLevel);

                return percentageValue;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Refreshes the reference to the current default audio rendering device.
        /// </summary>
        private void RefreshDefaultDevice()
        {
            try
            {
                // The old device is released before the reference is replaced so each refresh does
                // not leak a COM endpoint.
                defaultDevice?.Dispose();

                defaultDevice = deviceEnumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError($"RefreshDefaultDevice() exception: {ex}");
                }
                // This is reset to null on failure so later calls never use a device that was
                // already disposed above.
                defaultDevice = null;
            }
        }

        /// <summary>
        /// Releases the resources used by the instance.
        /// </summary>
        /// <remarks>Call this method when you are finished using the object to free unmanaged resources.
        /// This method is part of the implementation of the <see cref="IDisposable"/> pattern.</remarks>
        public void Dispose()
        {
            // Dispose is guarded by the flag and is not taken under volumeLock, so repeated calls
            // are harmless.
            if (disposed) return;

            defaultDevice?.Dispose();
            deviceEnumerator?.Dispose();
            disposed = true;
        }

        /// <summary>
        /// Enumerator used to discover and manage multimedia audio endpoint devices. This is used to obtain information about available audio rendering and capture devices.
        /// </summary>
        readonly MMDeviceEnumerator deviceEnumerator;

        /// <summary>
        /// The default audio device for multimedia rendering operations. This is the same device exposed through volume methods.
        /// </summary>
        MMDevice? defaultDevice;

        /// <summary>
        /// Variable to track disposed state
        /// </summary>
        bool disposed;

        /// <summary>
        /// How much to change the volume when preforming an increase/decrease operation.
        /// </summary>
        private const float VOLUME_STEP_DB = 2f; // 2dB step size

        /// <summary>
        /// Logger instance used to record diagnostic and error information for this class.
        /// </summary>
        private readonly ILogger logger;

        /// <summary>
        /// Lock object used to synchronize volume operations and prevent concurrent modifications to shared volume state.
        /// </summary>
        private readonly object volumeLock = new object();

        /// <summary>
        /// The name of the audio device attached to the SDK's headset
        /// </summary>
        string sdkAttachedDeviceName = string.Empty;
    }
}
