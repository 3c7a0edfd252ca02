/*
 * Offers the display's colour presets by name: Initialize builds the choices from the sub-features
 * the display lists under the preset's VCP code, and the constructor reads the current code only
 * when that worked. Reads and writes go through that same code, translating between a preset name
 * and its VCPSubFunction with FeatureValuesDefines; a code or name with no match fails the call.
 * GetVCPSubFunction gives callers the cached preset as a code without another display read.
 */
using DisplayManagerCore.Defines;
using HP.ExternalDisplayControl.Enumerations;
using System;
using System.Collections.Generic;

namespace DisplayManagerCore.Features
{
    /// <summary>
    /// Colour preset, chosen by name from the presets the display reports.
    /// </summary>
    public class ColorPreset : EnumFeatureDefinition
    {
        private IFeatureDevice _device;

        public ColorPreset(IFeatureDevice device) : base(FeatureName.ColorPreset, FeatureNameDefines.GetFeatureLabel(FeatureName.ColorPreset))
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");

            // Initialize Possible values
            Initialize();

            // When Initialize found no presets, no read is tried and IsSupported is not set here.
            if (IsInitialized)
            {
                IsSupported = GetFeatureValueFromDisplay(out object value);
                if (IsSupported)
                {
                    SetValueLocal(value);
                }
            }
        }

        public override void Initialize()
        {
            // The presets are the sub-features the display lists for the colour preset code; unnamed ones are
            // dropped.
            var vcpSubFunctions = _device.GetDisplayControls().GetSupportedFeatures(_device.GetDeviceId())?.Find(s => s.MasterFeature == FeatureNameDefines.GetVCPMasterFunction((FeatureName)Name))?.SubFeatures;
            // Null when the display lists no supported features or none for this code;
            // IsInitialized then stays unset.
            if (vcpSubFunctions == null)
            {
                return;
            }

            // For example, if the display lists three preset codes and only two have names, the
            // choices are those two names.
            var supportedValuesList = new List<string>();
            foreach (var subFeature in vcpSubFunctions)
            {
                if (FeatureValuesDefines.GetVCPSubFunctionString((FeatureName)Name, subFeature, out var name))
                {
                    supportedValuesList.Add(name);
                }
            }

            // If the list is refused, IsInitialized stays unset and the constructor skips its
            // first read.
            if (!UpdatePossibleValues(supportedValuesList))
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
            value = null;
            // The raw value is cast to a VCPSubFunction; a failed read or a code with no name
            // fails, with value left null.
            if (!_device.GetDisplayControls().GetVCPFeatureValue(_device.GetDeviceId(), FeatureNameDefines.GetVCPMasterFunction((FeatureName)Name), out int current) ||
                !FeatureValuesDefines.GetVCPSubFunctionString((FeatureName)Name, (VCPSubFunction)current, out string name))
            {
                return false;
            }
            value = name;
            return true;
        }

        public override bool SetFeatureValueToDisplay(object value)
        {
            if (!IsValidValue(value))
            {
                return false;
            }
            VCPSubFunction vcpSubFunction = FeatureValuesDefines.GetVCPSubFunction((FeatureName)Name, (string)value);
            // A name with no code stops here, before any write.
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

        /// <summary>
        /// The cached preset as the display's code; SUB_FUNCTION_NOT_FOUND when none is known.
        /// </summary>
        public VCPSubFunction GetVCPSubFunction()
        {
            // The as cast gives null instead of throwing when the cache is empty or not a string.
            return FeatureValuesDefines.GetVCPSubFunction((FeatureName)Name, GetValueLocal() as string);
        }
    }
}
