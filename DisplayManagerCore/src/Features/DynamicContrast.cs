/*
 * Exposes dynamic contrast as a boolean feature backed by VCP sub-function values, with the
 * conversion done by FeatureValuesDefines. It is supported when the initial display read succeeds.
 * It is disabled while AutoBrightness is on or while the ColorPreset feature's current
 * sub-function is one of four presets. Reading the value while disabled also switches it off on
 * the display, so GetValue can write to the monitor.
 */
using DisplayManagerCore.Defines;
using HP.ExternalDisplayControl.Enumerations;
using System;

namespace DisplayManagerCore.Features
{
    public class DynamicContrast : BoolFeatureDefinition
    {
        private IFeatureDevice _device;

        public DynamicContrast(IFeatureDevice device) : base(FeatureName.DynamicContrast, FeatureNameDefines.GetFeatureLabel(FeatureName.DynamicContrast))
        {
            _device = device ?? throw new ArgumentNullException("device", "Feature Device cannot be null");
            Initialize();

            // Support is decided by whether the first read succeeds, not by Initialize.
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
            VCPSubFunction currentValue = default;
            // currentValue starts at the enum default and is filled by reference from the display
            // call.
            if (!_device.GetDisplayControls().GetDynamicContrast(_device.GetDeviceId(), ref currentValue))
            {
                return false;
            }

            // In this case the method reports success with value still null, so the constructor
            // caches null.
            if (currentValue == VCPSubFunction.SUB_FUNCTION_DC_ERR_VALUE)
            {
                //all other bit are considered True(1) in ErrorValue: in this case DynamicContrast is ON/OFF (Duplicate bit: Bit2 OFF=1 or Bit3 ON=1)
                return true;
            }
            // Sub-function values that have no bool mapping make the read fail.
            if (!FeatureValuesDefines.GetVCPSubFunctionBool((FeatureName)Name, currentValue, out bool outvalue))
            {
                return false;
            }

            value = outvalue;

            return true;
        }

        public override bool SetFeatureValueToDisplay(object value)
        {
            if (!IsValidValue(value))
            {
                return false;
            }

            // IsValidValue has already accepted the value, and any non-bool falls back to false.
            bool inValue = value switch {
                bool boolValue => boolValue,
                _ => false,
            };
            VCPSubFunction newValue = FeatureValuesDefines.GetVCPSubFunction((FeatureName)Name, inValue);
            // Stops before writing when the bool has no sub-function mapping for this feature.
            if (newValue == VCPSubFunction.SUB_FUNCTION_NOT_FOUND)
            {
                return false;
            }

            return _device.GetDisplayControls().SetDynamicContrast(_device.GetDeviceId(), newValue);
        }

        public override bool SetValue(object newValue)
        {
            return SetFeatureValueToDisplay(newValue) && SetValueLocal(newValue);
        }

        public override object GetValue()
        {
            // When disabled and currently cached as true, the feature is switched off through
            // SetValue, which writes false to the display. The result of that write is ignored.
            if (!ConditinalValue())
            {
                bool currentValue = GetValueLocal() switch {
                    bool boolValue => boolValue,
                    _ => false,
                };
                if (currentValue)
                {
                    SetValue(false);
                }
            }
            // If the switch-off write failed, this still returns the old cached true.
            return GetValueLocal();
        }

        public override bool IsEnable
        {
            get
            {
                // Evaluated on every access, so the enabled state follows AutoBrightness and
                // ColorPreset as they change.
                return !ShouldBeDisabled();
            }
        }
        private bool ShouldBeDisabled()
        {
            // A missing AutoBrightness feature, or a value that is not bool, counts as off.
            bool currentAutoBrightnessValue = _device.GetFeatureDefinition(FeatureName.AutoBrightness)?.GetValue() switch
            {
                bool boolValue => boolValue,
                _ => false,
            };
            if (currentAutoBrightnessValue)
            {
                return true;
            }

            // Only a feature that is a ColorPreset instance is checked, and its current
            // sub-function decides the result.
            if (_device.GetFeatureDefinition(FeatureName.ColorPreset) is ColorPreset colorPreset && shouldDisableDynamicContrast(colorPreset.GetVCPSubFunction()))
            {
                return true;
            }

            return false;


            bool shouldDisableDynamicContrast(VCPSubFunction value)
            {
                // Only these four presets disable dynamic contrast; every other preset leaves it
                // enabled.
                switch (value)
                {
                    case VCPSubFunction.SUB_FUNCTION_27_DCI_P3:
                    case VCPSubFunction.SUB_FUNCTION_18_SRGB:
                    case VCPSubFunction.SUB_FUNCTION_17_DEFAULT:
                    case VCPSubFunction.SUB_FUNCTION_22_P3_VK240pHDR:
                        return true;
                    default:
                        break;
                }
                return false;
            }
        }

        /// <summary>
        /// Returns the same result as IsEnable; GetValue uses it to decide whether to force the
        /// value off.
        /// </summary>
        public bool ConditinalValue()
        {
            return !ShouldBeDisabled();
        }
    }
}
