/*
 * Exposes backlight compensation as a boolean feature backed by a numeric camera property.
 * Construction reads the property once to decide support and seed the cache; SetValue writes to
 * the camera and then to the cache, and GetValue answers from the cache.
 */
using System;
using DisplayManagerCore.Utils;
using HP.ExternalDisplayControl.Model.Camera;
using Serilog;

namespace DisplayManagerCore.DisplayCamera
{
    public class DisplayCameraBackLightCompensation : BoolFeatureDefinition
    {
        private IFeatureDevice _device;
        public DisplayCameraBackLightCompensation(IFeatureDevice device)
            : base(CameraFeatureName.CameraBackLightCompensation, CameraFeatureNameDefines.GetCameraFeatureLabel(CameraFeatureName.CameraBackLightCompensation))
        {
            // Assigned before any camera call, since the read below goes through it.
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");

            Initialize();
            // Call the actual function to get the value from display
            IsSupported = GetFeatureValueFromDisplay(out object value);
            IsVisible = IsSupported;

            if (!IsSupported)
            {
                Log.Information($"Failed to get value for feature Display Camera BackLight Compensation while initializing feature definition for camera: {_device.GetDeviceId()}. Feature will not be visible.");
                return;
            }
            SetValueLocal(value);
        }

        public override void Dispose()
        {
            _device = null;
            base.Dispose();
        }

        public override bool GetFeatureValueFromDisplay(out object value)
        {
            CameraPropertyValues cameraPropertyValues;
            if (!_device.GetDisplayControls().CameraHandler.GetBackLightCompensationStatus(_device.GetDeviceId(), out cameraPropertyValues))
            {
                value = null;
                return false;
            }

            // Only exactly 1 counts as on, so a CurrentValue of 0 or 2 both read as false.
            value = cameraPropertyValues.CurrentValue == 1;
            return true;
        }

        public override bool SetFeatureValueToDisplay(object value)
        {
            if (value is bool bvalue)
            {
                if (!IsValidValue(bvalue))
                {
                    return false;
                }
                // true is sent as 1 and false as 0, matching the read mapping above.
                return _device.GetDisplayControls().CameraHandler.SetBackLightCompensationStatus(_device.GetDeviceId(), bvalue ? 1 : 0);
            }
            return false;
        }

        public override bool SetValue(object newValue)
        {
            // A failed camera write skips SetValueLocal, leaving the cache unchanged.
            return SetFeatureValueToDisplay(newValue) && SetValueLocal(newValue);
        }

        public override object GetValue()
        {
            // Returns the cached value; GetFeatureValueFromDisplay is the path that reads the
            // camera.
            return GetValueLocal();
        }
    }
}
