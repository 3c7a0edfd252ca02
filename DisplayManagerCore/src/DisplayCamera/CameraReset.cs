/*
 * Exposes camera reset as a boolean feature that acts like a button. Its value is always true.
 * Writing any value runs the camera handler's reset and then asks OSDSyncManager to sync every
 * setting for this device.
 */
using DisplayManagerCore.Defines;
using System;

namespace DisplayManagerCore.DisplayCamera
{
    public class CameraReset : BoolFeatureDefinition
    {
        private IFeatureDevice _device;

        public CameraReset(IFeatureDevice device) : base(CameraFeatureName.CameraReset, CameraFeatureNameDefines.GetCameraFeatureLabel(CameraFeatureName.CameraReset))
        {
            _device = device ?? throw new ArgumentNullException("device", "Feature Device cannot be null");
            Initialize();
            IsSupported = true;

            // Seeds the cache with true, the only value this feature ever reports.
            SetValueLocal(true);
        }

        public override void Dispose()
        {
            _device = null;
            IsSupported = false;

            base.Dispose();
        }

        public override bool GetFeatureValueFromDisplay(out object value)
        {
            value = true;
            return true;
        }

        public override bool SetFeatureValueToDisplay(object value)
        {
            // The incoming value is ignored, and any call simply runs a reset.
            return _device.GetDisplayControls().CameraHandler.ExecuteCameraReset(_device.GetDeviceId());
        }

        public override bool SetValue(object newValue)
        {
            // Because && short-circuits, the full settings sync runs only when the reset call
            // reports success.
            return SetFeatureValueToDisplay(newValue) && RefreshAllSettings();
        }

        public override object GetValue()
        {
            return true;
        }

        bool RefreshAllSettings()
        {
            // Forces an immediate sync for this device, since a reset can change the other camera
            // settings.
            OSDSyncManager.SyncNow(_device.GetDeviceId());
            return true;
        }
    }
}
