/*
 * Exposes monitor brightness as an integer feature built with bounds 0 and 100. It is supported
 * only when the display lists the VCP master function for Brightness among its supported features.
 * Setting a brightness first switches off the AutoBrightness feature if that feature exists and is
 * on. The new value is then written to the display and cached.
 */
using DisplayManagerCore.Defines;
using HP.ExternalDisplayControl.Model;
using System;

namespace DisplayManagerCore.Features
{
    public class DisplayBrightness : IntFeatureDefinition
    {
        private IFeatureDevice _device;
        public DisplayBrightness(IFeatureDevice device) : base(FeatureName.Brightness, FeatureNameDefines.GetFeatureLabel(FeatureName.Brightness), 0, 100)
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");
            Initialize();
            // Initialize, overridden below, sets IsInitialized only when the master feature is
            // found, so support follows it.
            IsSupported = IsInitialized;
            if (IsSupported)
            {
                if (GetFeatureValueFromDisplay(out object value))
                {
                    // If the initial read fails, the feature stays supported but no local value is
                    // stored.
                    SetValueLocal(value);
                }
            }
        }

        public override void Initialize()
        {
            var supportedFeatureList = _device.GetDisplayControls().GetSupportedFeatures(_device.GetDeviceId());
            // A null supported-feature list leaves vcpMasterFeature null, and the feature stays
            // uninitialised.
            VCPMasterFeature vcpMasterFeature = supportedFeatureList?.Find(s => s.MasterFeature == Defines.FeatureNameDefines.GetVCPMasterFunction((FeatureName)Name));
            if (vcpMasterFeature == null)
            {
                return;
            }

            IsInitialized = true;
        }

        public override void Dispose()
        {
            _device = null;
            IsSupported = false;

            base.Dispose();
        }

        public override bool GetFeatureValueFromDisplay(out object value)
        {
            // Cleared before the call so that a failed read hands back null.
            value = null;
            if (!_device.GetDisplayControls().GetBrightness(_device.GetDeviceId(), out int brightnessValue))
            {
                return false;
            }
            value = brightnessValue;

            return true;
        }

        public override bool SetFeatureValueToDisplay(object value)
        {
            if (value is int intValue)
            {
                // Values that are not int, or that fail the feature's validity check, are never
                // sent to the display.
                if (IsValidValue(intValue))
                {
                    return _device.GetDisplayControls().SetBrightness(_device.GetDeviceId(), intValue);
                }
            }

            return false;
        }

        public override bool SetValue(object newValue)
        {
            var autoBrightness = _device.GetFeatureDefinition(FeatureName.AutoBrightness);

            // The cast assumes AutoBrightness returns a bool. When that feature is on, it is
            // turned off before the manual value is written, and the result of turning it off is
            // ignored.
            if (autoBrightness != null && (bool)autoBrightness.GetValue())
            {
                autoBrightness.SetValue(false);
            }

            // The cache is updated only when the display write succeeds.
            return SetFeatureValueToDisplay(newValue) && SetValueLocal(newValue);
        }

        public override object GetValue()
        {
            // Returns the cached brightness; no display read happens here.
            return GetValueLocal();
        }
    }
}
