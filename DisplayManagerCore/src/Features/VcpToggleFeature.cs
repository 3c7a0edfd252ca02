/*
 * Base for on/off settings stored at a single VCP code of the display. Reads fetch the code's
 * current value and map it to true or false through FeatureValuesDefines; writes map the bool back
 * to the code for on or off and send that. The constructor's first read both decides support and
 * seeds the cache, so a display that answers with an unmapped value counts as unsupported.
 */
using DisplayManagerCore.Defines;
using HP.ExternalDisplayControl.Enumerations;
using System;

namespace DisplayManagerCore.Features
{
    /// <summary>
    /// An on/off feature written as one VCP code of the display, with the on and off values of
    /// FeatureValuesDefines.
    /// </summary>
    public abstract class VcpToggleFeature : BoolFeatureDefinition
    {
        private IFeatureDevice _device;

        protected VcpToggleFeature(IFeatureDevice device, FeatureName name) : base(name, FeatureNameDefines.GetFeatureLabel(name))
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");
            Initialize();

            // Supported when the display answers with a known on or off code.
            IsSupported = GetFeatureValueFromDisplay(out object value);
            if (IsSupported)
            {
                SetValueLocal(value);
            }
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
            // The raw integer is cast to a VCPSubFunction; a failed read or a value with no bool
            // mapping fails, with value left null.
            if (!_device.GetDisplayControls().GetVCPFeatureValue(_device.GetDeviceId(), FeatureNameDefines.GetVCPMasterFunction((FeatureName)Name), out int current) ||
                !FeatureValuesDefines.GetVCPSubFunctionBool((FeatureName)Name, (VCPSubFunction)current, out bool enabled))
            {
                return false;
            }
            value = enabled;
            return true;
        }

        public override bool SetFeatureValueToDisplay(object value)
        {
            if (!IsValidValue(value))
            {
                return false;
            }
            VCPSubFunction vcpSubFunction = FeatureValuesDefines.GetVCPSubFunction((FeatureName)Name, (bool)value);
            // A bool with no code for this feature stops here, without a write.
            if (vcpSubFunction == VCPSubFunction.SUB_FUNCTION_NOT_FOUND)
            {
                return false;
            }
            return _device.GetDisplayControls().SetVCPFeatureValue(_device.GetDeviceId(), FeatureNameDefines.GetVCPMasterFunction((FeatureName)Name), (int)vcpSubFunction);
        }

        public override bool SetValue(object newValue)
        {
            // The cache changes only after the display accepts the write.
            return SetFeatureValueToDisplay(newValue) && SetValueLocal(newValue);
        }

        public override object GetValue()
        {
            // Returns the cache only; the display is not asked again.
            return GetValueLocal();
        }
    }
}
