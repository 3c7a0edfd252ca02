using DisplayManagerCore.Defines;
using HP.ExternalDisplayControl.Enumerations;
using Serilog;
using System;

namespace DisplayManagerCore.Features
{
    /// <summary>
    /// Represents the RGB Blue gains feature<br />
    /// </summary>
    public class CustomBlue : IntFeatureDefinition
    {
        /// <summary>
        /// Private handle for the feature device
        /// </summary>
        private IFeatureDevice _device;

        /// <summary>
        /// Default constructor
        /// </summary>
        /// <param name="device">An instance of type IFeatureDevice</param>
        /// <exception cref="ArgumentNullException"><see cref="device"/> cannot be null</exception>
        public CustomBlue(IFeatureDevice device) : base(FeatureName.CustomBlue, FeatureNameDefines.GetFeatureLabel(FeatureName.CustomBlue), 0, 255)
        {
            // Need a valid device to handle color controls and to communicate with the monitor
            _device = device ?? throw new ArgumentNullException(nameof(device), @"Feature Device cannot be null");

            // Initialize Possible values
            Initialize();

            // Check the support and Initialize possible values if possible
            IsSupported = GetFeatureValueFromDisplay(out var outValue);

            // Update the local value
            if (IsSupported)
            {
                // Only values read successfully are cached; the 0-255 range is not checked on this
                // path.
                SetValueLocal(outValue);
            }
        }


        /// <summary>
        /// Clear local data
        /// </summary>
        public override void Dispose()
        {

            _device = null;

            IsSupported = false;

            base.Dispose();

        }

        /// <summary>
        /// Blue gain is read through the color preset interface using the custom blue gain code.
        /// </summary>
        public override bool GetFeatureValueFromDisplay(out dynamic value)
        {
            // INIT OUTPUT(S)
            value = null;

            // Call the API to get current blue gain value
            var gotValue = _device.GetDisplayControls().ColorPreset.GetRGBGainValue(
                    _device.GetDeviceId(), VCPMasterFunction.VCP_FEATURE_CUSTOM_BLUE_GAIN,
                    out var currentRgbValue);

            if (gotValue == false)
            {
                return gotValue;
            }

            // Set output(s)
            value = currentRgbValue;
            return true;
        }

        /// <summary>
        /// Internal function which is triggering monitor API to set current RGB values
        /// </summary>
        /// <param name="value">INPUT: New value of RGB gain, valid range is 0-255</param>
        /// <returns>bool: <c>True</c> if the rgb value is set. Otherwise, <c>false</c></returns>
        public override bool SetFeatureValueToDisplay(dynamic value)
        {
            // Only an int in 0-255 reaches the display; strings are not parsed here or in
            // SetValue.
            if (value is int rgbValue && IsValidValue(rgbValue))
            {
                return _device.GetDisplayControls().ColorPreset.SetRGBGainValue(_device.GetDeviceId(), VCPMasterFunction.VCP_FEATURE_CUSTOM_BLUE_GAIN, rgbValue);
            }

            return false;
        }

        /// <summary>
        /// Set a new blue gain value.<br />
        /// <b>Remark:</b> <see cref="dynamic">value</see> bus be an <see cref="int">integer type</see><br />
        /// </summary>
        /// <param name="newValue">A valid gain value</param>
        /// <returns>True if new setting has been applied</returns>
        public override bool SetValue(dynamic newValue)
        {
            // The cache changes only after a successful write.
            return SetFeatureValueToDisplay(newValue) && SetValueLocal(newValue);
        }

        public override dynamic GetValue()
        {
            // Hardware behaviors(hotkey button) can't trigger the change.
            // To sync up, needs to query display, it will cause High latency, with risk to exceed 150ms timeout and get stuck, so use local cache.

            return GetValueLocal();
        }
    }
}
