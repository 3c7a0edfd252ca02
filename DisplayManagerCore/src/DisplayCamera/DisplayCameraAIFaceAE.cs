/*
 * Exposes the camera's AI face auto-exposure switch as a boolean feature. It is supported and
 * visible only when the device ID contains a listed AI camera fragment, and on such cameras the
 * initial state is read from the camera handler. Writes go to the camera first, and the local
 * cache is updated only when the write succeeds.
 */
using Serilog;
using System;
using System.Linq;

namespace DisplayManagerCore.DisplayCamera
{
    public class DisplayCameraAIFaceAE : BoolFeatureDefinition
    {
        private IFeatureDevice _device;

        public DisplayCameraAIFaceAE(IFeatureDevice device) : base(CameraFeatureName.CameraAIFaceAE, CameraFeatureNameDefines.GetCameraFeatureLabel(CameraFeatureName.CameraAIFaceAE))
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");
            Initialize();
            // Support is a case-sensitive substring test of the device ID against every AI camera
            // fragment.
            IsSupported = CameraFeatureNameDefines.AICameraVidPids.Any(vid_pid => _device.GetDeviceId().Contains(vid_pid));
            IsVisible = IsSupported;
            if (!IsSupported)
            {
                Log.Information($"Feature {Label} is not supported on camera: {_device.GetDeviceId()}. Feature will not be visible.");
                // On unsupported cameras this returns before any camera handler call, so the value
                // is never initialised.
                return;
            }

            if (!GetFeatureValueFromDisplay(out object value))
            {
                Log.Error($"Failed to get initial value for {Label} on camera: {_device.GetDeviceId()}.");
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
            // The getter's success flag is ignored; whatever the status output holds becomes the
            // value.
            _device.GetDisplayControls().CameraHandler.GetAICameraFaceAEStatus(_device.GetDeviceId(), out bool status);
            value = status;

            return true;
        }

        public override bool SetFeatureValueToDisplay(object value)
        {
            // A non-bool input returns false without calling the camera.
            if (value is bool boolValue)
            {
                if (!IsValidValue(boolValue))
                {
                    return false;
                }

                // The handler's result becomes this method's result, which SetValue uses to decide
                // whether to update the cache.
                return _device.GetDisplayControls().CameraHandler.SetAICameraFaceAEStatus(_device.GetDeviceId(), boolValue);
            }

            return false;
        }

        public override bool SetValue(object newValue)
        {
            // Short-circuit evaluation keeps the cache unchanged when the camera rejects the
            // value.
            return SetFeatureValueToDisplay(newValue) && SetValueLocal(newValue);
        }

        public override object GetValue()
        {
            // Returns the cached state; nothing is read from the camera here.
            return GetValueLocal();
        }
    }
}
