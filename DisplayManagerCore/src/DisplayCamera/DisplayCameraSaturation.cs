/*
 * Exposes camera saturation as an integer feature. Construction performs one camera query that
 * supplies the range and current value and settles support and visibility. SetValue writes to the
 * camera and then to the cache, and GetValue answers from the cache.
 */
using System;
using DisplayManagerCore.Utils;
using HP.ExternalDisplayControl.Model.Camera;
using HP.ExternalDisplayControl.Interfaces;
using Serilog;

namespace DisplayManagerCore.DisplayCamera
{
    public class DisplayCameraSaturation : IntFeatureDefinition
    {
        private IFeatureDevice _device;
        /// <summary>
        /// The base is given 0 and 100; after a successful query, Initialize hands the camera's
        /// minimum, maximum and stepping delta to UpdateRange.
        /// </summary>
        public DisplayCameraSaturation(IFeatureDevice device)
            : base(CameraFeatureName.CameraSaturation, CameraFeatureNameDefines.GetCameraFeatureLabel(CameraFeatureName.CameraSaturation), 0, 100)
        {
            // Set before Initialize, because the overridden Initialize reads it to reach the
            // camera.
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");

            Initialize();
            // True only when Initialize received a non-null property set; otherwise the feature
            // stays hidden.
            IsSupported = IsInitialized;
            // Update visibility
            IsVisible = IsSupported;
        }

        public override void Initialize()
        {
            if (!_device.GetDisplayControls().CameraHandler.GetSaturationStatus(_device.GetDeviceId(), out CameraPropertyValues cameraPropertyValues) || cameraPropertyValues == null)
            {
                Log.Information($"Failed to get value for feature Display Camera Saturation while initializing feature definition for camera: {_device.GetDeviceId()}. Feature will not be visible.");
                return;
            }
            // The bounds are updated before the current value is cached, so SetValueLocal sees the
            // camera's range.
            UpdateRange(cameraPropertyValues.Minimum, cameraPropertyValues.Maximum, cameraPropertyValues.SteppingDelta);
            SetValueLocal(cameraPropertyValues.CurrentValue);
            IsInitialized = true;
        }

        public override void Dispose()
        {
            _device = null;
            base.Dispose();
        }

        public override bool GetFeatureValueFromDisplay(out object value)
        {
            value = null;
            // Like Initialize, this treats a null property set coming back with success as a
            // failure.
            if (!_device.GetDisplayControls().CameraHandler.GetSaturationStatus(_device.GetDeviceId(), out CameraPropertyValues cameraPropertyValues) || cameraPropertyValues == null)
            {
                return false;
            }
            value = cameraPropertyValues.CurrentValue;
            return true;
        }

        public override bool SetFeatureValueToDisplay(object value)
        {
            // A non-int value, or an int rejected by IsValidValue, returns false with no camera
            // call.
            if (value is int intValue)
            {
                if (IsValidValue(intValue))
                {
                    return _device.GetDisplayControls().CameraHandler.SetSaturationStatus(_device.GetDeviceId(), intValue);
                }
            }
            return false;
        }

        public override bool SetValue(object newValue)
        {
            // The && skips SetValueLocal after a refused camera write, so the cache is unchanged.
            return SetFeatureValueToDisplay(newValue) && SetValueLocal(newValue);
        }
        public override object GetValue()
        {
            // Returns the cached value; the camera is read only through
            // GetFeatureValueFromDisplay.
            return GetValueLocal();
        }
    }
}
