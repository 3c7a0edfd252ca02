using DisplayManagerCore.Defines;
using HP.ExternalDisplayControl.Enumerations;
using System;

namespace DisplayManagerCore.Features
{
    /// <summary>
    /// Black stretch on/off: deepens dark shades.
    /// </summary>
    public class BlackStretch : BoolFeatureDefinition
    {
        private IFeatureDevice _device;

        public BlackStretch(IFeatureDevice device) : base(FeatureName.BlackStretch, FeatureNameDefines.GetFeatureLabel(FeatureName.BlackStretch))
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
            return GetValueLocal();
        }
    }
}
