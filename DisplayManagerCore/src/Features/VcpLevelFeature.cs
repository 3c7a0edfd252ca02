/*
 * Base for 0 to 100 settings stored at a single VCP code of the display. Support is decided by
 * whether the display's supported-features list holds that code, not by a read, and the first read
 * only seeds the cache. Reads cache the display's raw integer; writes send an integer straight to
 * the code and update the cache only once the display accepts it.
 */
using DisplayManagerCore.Defines;
using HP.ExternalDisplayControl.Model;
using System;

namespace DisplayManagerCore.Features
{
    /// <summary>
    /// A feature on a 0 to 100 scale, through the display's VCP code for it.
    /// </summary>
    public abstract class VcpLevelFeature : IntFeatureDefinition
    {
        private IFeatureDevice _device;

        /// <summary>
        /// Support is decided from the display's list of supported features, as for brightness.
        /// </summary>
        protected VcpLevelFeature(IFeatureDevice device, FeatureName name) : base(name, FeatureNameDefines.GetFeatureLabel(name), 0, 100)
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");
            Initialize();
            // A failed first read still leaves the feature supported, with nothing cached.
            IsSupported = IsInitialized;
            if (IsSupported && GetFeatureValueFromDisplay(out object value))
            {
                SetValueLocal(value);
            }
        }

        public override void Initialize()
        {
            // A null supported-features list makes the Find result null too, so the feature counts
            // as not initialized.
            VCPMasterFeature vcpMasterFeature = _device.GetDisplayControls().GetSupportedFeatures(_device.GetDeviceId())?.Find(s => s.MasterFeature == FeatureNameDefines.GetVCPMasterFunction((FeatureName)Name));
            IsInitialized = vcpMasterFeature != null;
        }

        public override void Dispose()
        {
            _device = null;
            IsSupported = false;

            base.Dispose();
        }

        public override bool GetFeatureValueFromDisplay(out object value)
        {
            value = null;
            if (!_device.GetDisplayControls().GetVCPFeatureValue(_device.GetDeviceId(), FeatureNameDefines.GetVCPMasterFunction((FeatureName)Name), out int current))
            {
                return false;
            }
            value = current;
            return true;
        }

        public override bool SetFeatureValueToDisplay(object value)
        {
            // Anything that is not a boxed int, such as a long or a string, is refused before
            // IsValidValue runs.
            if (value is int intValue && IsValidValue(intValue))
            {
                return _device.GetDisplayControls().SetVCPFeatureValue(_device.GetDeviceId(), FeatureNameDefines.GetVCPMasterFunction((FeatureName)Name), intValue);
            }
            return false;
        }

        public override bool SetValue(object newValue)
        {
            // The cache changes only after the display accepts the write.
            return SetFeatureValueToDisplay(newValue) && SetValueLocal(newValue);
        }

        public override object GetValue()
        {
            return GetValueLocal();
        }
    }
}
