/*
 * Exposes the camera's Face AE status as a boolean feature. A support query decides visibility and
 * a first read seeds the cache; SetValue writes to the camera and then to the cache, and GetValue
 * answers from the cache.
 */
using System;
using DisplayManagerCore.Utils;
using Serilog;

namespace DisplayManagerCore.DisplayCamera
{
    public class DisplayCameraFaceAE : BoolFeatureDefinition
    {
        private IFeatureDevice _device;
        public DisplayCameraFaceAE(IFeatureDevice device)
            : base(CameraFeatureName.CameraFaceAE, CameraFeatureNameDefines.GetCameraFeatureLabel(CameraFeatureName.CameraFaceAE))
        {
            // Assigned first, since the support query and the initial read both go through it.
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");

            Initialize();
            // Support comes from a dedicated support query rather than from whether a value can be
            // read.
            IsSupported = _device.GetDisplayControls().CameraHandler.GetFaceAESupportStatus(_device.GetDeviceId());
            IsVisible = IsSupported;
            if (!IsSupported)
            {
                Log.Information($"Failed to get value for feature Display Camera Face AE while initializing feature definition for camera: {_device.GetDeviceId()}. Feature will not be visible.");
                return;
            }

            if (!GetFeatureValueFromDisplay(out object value))
            {
                Log.Error($"Failed to get initial value for Display Camera Face AE on camera: {_device.GetDeviceId()}.");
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
            // Returns true whenever the handler call returns, with the status it wrote to the out
            // parameter.
            _device.GetDisplayControls().CameraHandler.GetFaceAEStatus(_device.GetDeviceId(), out bool status);
            value = status;
            return true;
        }

        public override bool SetFeatureValueToDisplay(object value)
        {
            if (value is bool status)
            {
                // Rejected values return false without any camera call, and non-bool values also
                // fall through to false.
                if (!IsValidValue(status))
                {
                    return false;
                }
                return _device.GetDisplayControls().CameraHandler.SetFaceAEStatus(_device.GetDeviceId(), status);
            }
            return false;
        }

        public override bool SetValue(object newValue)
        {
            // A failed camera write skips SetValueLocal, so the cache keeps its previous value.
            return SetFeatureValueToDisplay(newValue) && SetValueLocal(newValue);
        }

        public override object GetValue()
        {
            // Returns the cached value, not a camera read.
            return GetValueLocal();
        }
    }
}
