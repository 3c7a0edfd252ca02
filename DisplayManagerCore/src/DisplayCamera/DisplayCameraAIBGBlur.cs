/*
 * Exposes the camera's AI BG blur status as a boolean feature that is available only on cameras
 * whose VID/PID appears in AICameraVidPids. SetValue writes to the camera and then to the cache,
 * and GetValue answers from the cache.
 */
using System;
using DisplayManagerCore.Utils;
using Serilog;
using System.Linq;
using HP.ExternalDisplayControl.Model.Camera;

namespace DisplayManagerCore.DisplayCamera
{
    public class DisplayCameraAIBGBlur : BoolFeatureDefinition
    {
        private IFeatureDevice _device;
        public DisplayCameraAIBGBlur(IFeatureDevice device)
            : base(CameraFeatureName.CameraAIBGBlur, CameraFeatureNameDefines.GetCameraFeatureLabel(CameraFeatureName.CameraAIBGBlur))
        {
            // Must be set first, since the support check and the initial read below go through it.
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");

            Initialize();

            // Update support status
            IsSupported = CameraFeatureNameDefines.AICameraVidPids.Any(vid_pid => _device.GetDeviceId().Contains(vid_pid));
            IsVisible = IsSupported;

            if (!IsSupported)
            {
                Log.Information($"Feature Display Camera BG Blur is not supported on camera: {_device.GetDeviceId()}. Feature will not be visible.");
                return;
            }


            if (!GetFeatureValueFromDisplay(out object value))
            {
                Log.Error($"Failed to get initial value for Display Camera BG Blur on camera: {_device.GetDeviceId()}.");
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
            // Returns true whenever the handler call returns, yielding the status it wrote to the
            // out parameter.
            _device.GetDisplayControls().CameraHandler.GetAICameraBGBlurStatus(_device.GetDeviceId(), out bool status);
            value = status;
            return true;
        }

        public override bool SetFeatureValueToDisplay(object value)
        {
            if (value is bool status)
            {
                if (!IsValidValue(status))
                {
                    return false;
                }
                return _device.GetDisplayControls().CameraHandler.SetAICameraBGBlurStatus(_device.GetDeviceId(), status);
            }
            return false;
        }

        public override bool SetValue(object newValue)
        {
            // && skips SetValueLocal when the camera write fails, so a refused write leaves the
            // cache unchanged.
            return SetFeatureValueToDisplay(newValue) && SetValueLocal(newValue);
        }

        public override object GetValue()
        {
            return GetValueLocal();
        }
    }
}
