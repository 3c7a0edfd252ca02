using DisplayManagerCore.Defines;
using DisplayManagerCore.DisplayCamera;
using System;
using System.Linq;

namespace DisplayManagerCore.Features
{
    /// <summary>
    /// The cameras built into the display, by their readable "name (vid:pid)" ids. Read-only: each camera is
    /// set through its own features.
    /// </summary>
    public class CamerasList : EnumFeatureDefinition
    {
        private IFeatureDevice _device;
        private IDisplayCamerasHandler _camerasHandler;

        public CamerasList(IFeatureDevice device, IDisplayCamerasHandler camerasHandler) : base(FeatureName.CamerasList, FeatureNameDefines.GetFeatureLabel(FeatureName.CamerasList))
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");
            _camerasHandler = camerasHandler;
            Initialize();
            // A display without cameras does not offer the list.
            IsSupported = GetFeatureValueFromDisplay(out object value);
        }

        public override void Initialize()
        {
            IsInitialized = UpdatePossibleValues(_camerasHandler?.GetCameras()?.Select(camera => camera._deviceId).ToList());
        }

        public override void Dispose()
        {
            _device = null;
            _camerasHandler = null;
            IsSupported = false;

            base.Dispose();
        }

        public override bool GetFeatureValueFromDisplay(out object value)
        {
            // UpdatePossibleValues leaves the first camera as the value.
            value = GetValueLocal();
            return IsInitialized;
        }

        public override bool SetFeatureValueToDisplay(object value)
        {
            return false;
        }

        public override bool SetValue(object newValue)
        {
            return false;
        }

        public override object GetValue()
        {
            return GetValueLocal();
        }
    }
}
