/*
 * Reports the display's power consumption as a read-only string feature. Supported status comes
 * from the initial read. GetValue queries the display each time, and writes are always refused.
 */
using DisplayManagerCore.Defines;
using System;

namespace DisplayManagerCore.Features
{
    public class PowerConsumption : StringFeatureDefinition
    {
        private IFeatureDevice _device;

        public PowerConsumption(IFeatureDevice device) : base(FeatureName.PowerConsumption, FeatureNameDefines.GetFeatureLabel(FeatureName.PowerConsumption))
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");
            Initialize();

            // A failed first read marks the feature unsupported and leaves the cache empty.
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

        public override bool IsValidValue(object newValue)
        {
            // Accepts only non-empty strings; null and other types fail.
            return newValue is string stringValue && !string.IsNullOrEmpty(stringValue);
        }

        public override bool SetValue(object newValue)
        {
            // Always refuses, so no value can be written from outside.
            return false;
        }

        public override object GetValue()
        {
            // Reads live from the display instead of the cache, and falls back to an empty string
            // when the read fails.
            return GetFeatureValueFromDisplay(out object value) ? value : string.Empty;
        }

        public override bool SetFeatureValueToDisplay(object value)
        {
            return false;
        }

        public override bool GetFeatureValueFromDisplay(out object value)
        {
            if (_device.GetDisplayControls().GetPowerConsumption(_device.GetDeviceId(), out string powerConsumption))
            {
                value = powerConsumption;
                return true;
            }
            // The output is set even on failure, so GetValue's fallback and this output agree.
            value = string.Empty;
            return false;
        }
    }
}
