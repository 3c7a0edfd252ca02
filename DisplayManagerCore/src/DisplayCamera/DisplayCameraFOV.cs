/*
 * Exposes the camera's field of view as a text choice: the choices come from the keys of the FOV
 * text table, reads take the camera handler's FOV status and turn it into text, and writes turn
 * the text back into an FOVType. The constructor needs a device and reads the camera once to
 * decide support and visibility and to seed the cache. GetValue only returns the cache, which
 * SetValue updates after the camera accepts a write.
 */
using System;
using System.Linq;
using HP.ExternalDisplayControl.Enumerations;
using Serilog;

namespace DisplayManagerCore.DisplayCamera
{
    /// <summary>
    /// Field of view of the camera as text: "Wide", "Narrow" or "Medium".
    /// </summary>
    public class DisplayCameraFOV : EnumFeatureDefinition
    {
        private IFeatureDevice _device;
        public DisplayCameraFOV(IFeatureDevice device)
            : base(CameraFeatureName.CameraFOV, CameraFeatureNameDefines.GetCameraFeatureLabel(CameraFeatureName.CameraFOV))
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");

            UpdatePossibleValues(CameraFeatureValuesDefines.FOVTypeValues.StringToFOVType.Keys.ToList());
            Initialize();
            // Support follows the first read, as for the other camera features.
            IsSupported = GetFeatureValueFromDisplay(out object value);
            // Camera features hide themselves when unsupported, overriding the base default of
            // visible.
            IsVisible = IsSupported;
            if (!IsSupported)
            {
                Log.Information($"Failed to get value for feature Display Camera FOV while initializing feature definition for camera: {_device.GetDeviceId()}. Feature will not be visible.");
                return;
            }
            SetValueLocal(value);
        }

        public override void Dispose()
        {
            // Every later read or write dereferences _device, so none may run after Dispose.
            _device = null;
            base.Dispose();
        }

        public override bool GetFeatureValueFromDisplay(out object value)
        {
            value = null;
            // Fails, with value left null, if the camera read fails, the FOVType has no text, or
            // the text is null.
            if (!_device.GetDisplayControls().CameraHandler.GetFOVStatus(_device.GetDeviceId(), out FOVType fov) ||
                !CameraFeatureValuesDefines.GetFOVTypeString(CameraFeatureName.CameraFOV, fov, out string text) ||
                text == null)
            {
                return false;
            }
            value = text;
            return true;
        }

        public override bool SetFeatureValueToDisplay(object value)
        {
            // Only the listed texts reach the camera.
            if (!IsValidValue(value))
            {
                return false;
            }
            FOVType fov = CameraFeatureValuesDefines.GetFOVType(CameraFeatureName.CameraFOV, (string)value);
            return _device.GetDisplayControls().CameraHandler.SetFOVStatus(_device.GetDeviceId(), fov);
        }

        public override bool SetValue(object newValue)
        {
            // The && skips the cache update when the camera refuses, so the cached text keeps
            // matching the camera.
            return SetFeatureValueToDisplay(newValue) && SetValueLocal(newValue);
        }

        public override object GetValue()
        {
            return GetValueLocal();
        }
    }
}
