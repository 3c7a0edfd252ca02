/*
 * Holds the current refresh rate as an enum feature of frequency strings. Its option list is not
 * known at construction; it arrives through Update, which DisplayResolution calls whenever a
 * resolution is chosen. The feature never writes to the display itself. SetValue only validates
 * against the current options and updates the cache.
 */
using DisplayManagerCore.Defines;
using System.Collections.Generic;

namespace DisplayManagerCore.Features
{
    public class RefreshRate : EnumFeatureDefinition
    {
        private IFeatureDevice _device;

        public RefreshRate(IFeatureDevice device) : base(FeatureName.RefreshRate, FeatureNameDefines.GetFeatureLabel(FeatureName.RefreshRate))
        {
            // No null check is made, so a null device fails at the first display call.
            _device = device;

            IsSupported = GetFeatureValueFromDisplay(out object value);
            if (!IsSupported)
            {
                return;
            }

            // Uses SetValueLocal instead of SetValue because no options exist yet for validation.
            SetValueLocal(value);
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
            if (!_device.GetDisplayControls().GetFrequency(_device.GetDeviceId(), out string currentFrequency))
            {
                value = null;
                return false;
            }
            value = currentFrequency;

            return true;
        }

        public override bool SetFeatureValueToDisplay(object value)
        {
            // Writing only a refresh rate is not supported; the compound feature writes it
            // together with the resolution.
            return false;
        }

        public override bool SetValue(object newValue)
        {
            if (!IsValidValue(newValue))
            {
                return false;
            }

            // Only values in the current option list are cached.
            return SetValueLocal(newValue);
        }

        public override object GetValue()
        {
            return GetValueLocal();
        }

        public void Update(List<string> possibleValues)
        {
            // The options are replaced first, and then the live frequency is validated against the
            // new list. If it is not in the list, SetValue returns false, the result is ignored,
            // and the old cached value stays.
            UpdatePossibleValues(possibleValues);
            if (GetFeatureValueFromDisplay(out object value))
            {
                SetValue(value);
            }
        }
    }
}
