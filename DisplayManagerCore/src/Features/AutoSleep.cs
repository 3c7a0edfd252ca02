using System;
using DisplayManagerCore.Defines;
using DisplayManagerCore.Features;
using HP.ExternalDisplayControl.Enumerations;
using Serilog;

namespace DisplayManagerCore.Features
{
    /// <summary>
    /// Represents the Auto Sleep feature which will allow auto sleep of monitor when the PC is sleeping.
    /// The values can be :
    /// 0x01: Auto Sleep ON
    /// 0x02: Auto Sleep OFF
    /// 0xFFFF: Don't Care
    /// </summary>
    public class AutoSleep : BoolFeatureDefinition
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
        public AutoSleep(IFeatureDevice device) : base(FeatureName.AutoSleep, FeatureNameDefines.GetFeatureLabel(FeatureName.AutoSleep))
        {
            // Need a valid device to handle get sleep mode into a monitor and to communicate with the monitor
            _device = device ?? throw new ArgumentNullException(nameof(device), @"Feature Device cannot be null");

            // Initialize runs before the first read so that any base-class setup is in place
            // before IsSupported is decided.
            Initialize();

            // Check the support and Initialize if possible
            IsSupported = GetFeatureValueFromDisplay(out var outValue);

            // Update the local value
            if (IsSupported)
            {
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
        /// Internal function which is triggering monitor API to get current sleep mode
        /// </summary>
        /// <param name="value">OUTPUT: Contain current value of Sleep Mode expressed in boolean enabled/disabled</param>
        /// <returns>bool: <c>True</c> if Sleep mode value is obtained from monitor. Otherwise, <c>false</c></returns>
        public override bool GetFeatureValueFromDisplay(out dynamic value)
        {
            // INIT OUTPUT(S)
            value = null;

            // Call the API to get current sleep mode
            var vcpGetValue =
                _device.GetDisplayControls().GetAutoSleepModeStatus(_device.GetDeviceId(), out var vcpSubFunction);

            // A slow read is still accepted as a successful read; only other error codes make the
            // feature unsupported.
            if ((VCPErrorCode)vcpGetValue == VCPErrorCode.ERROR_NONE ||
                (VCPErrorCode)vcpGetValue == VCPErrorCode.ERROR_VCP_READ_TOO_SLOW)
            {
                // 0xFFFF means the display does not care, so the feature counts as supported but
                // value stays null and nothing is cached.
                if((int)vcpSubFunction == 0xFFFF){
                    return true;
                }

                // A sub-function with no boolean mapping makes the read fail, which in the
                // constructor leaves the feature unsupported.
                var returnValue = FeatureValuesDefines.GetVCPSubFunctionBool((FeatureName)Name, vcpSubFunction, out var boolVcpSubFunction);

                if (!returnValue) return false;

                // Set output(s)
                value = boolVcpSubFunction;

                return true;
            }

            Log.Warning($" - External display '{_device.GetDeviceId()}' GetAutoSleepModeStatus Failed");

            // Failed to get sleep mode value
            return false;
        }

        /// <summary>
        /// Internal function which is triggering monitor API to set current sleep mode
        /// </summary>
        /// <param name="value">INPUT: New value of Sleep Mode expressed in boolean input (enabled or disabled)</param>
        /// <returns>bool: <c>True</c> if Sleep mode value is set. Otherwise, <c>false</c></returns>
        public override bool SetFeatureValueToDisplay(dynamic value)
        {
            // Validation by the base definition comes first, so invalid input never reaches the
            // display.
            if (!IsValidValue(value))
            {
                return false;
            }

            // Any validated value that is not a bool is sent as disabled.
            var enabled = false;
            if (value is bool)
            {
                enabled = (bool)value;
            }

            var vcpSubFunction = FeatureValuesDefines.GetVCPSubFunction((FeatureName)Name, enabled);
            // -1 is the sentinel returned when no sub-function maps to the requested state.
            if ((int)vcpSubFunction == -1)
            {
                return false;
            }

            return _device.GetDisplayControls().SetAutoSleepModeStatus(_device.GetDeviceId(), vcpSubFunction) == VCPErrorCode.ERROR_NONE;
        }

        /// <summary>
        /// Set a new Auto sleep mode value.<br />
        /// <b>Remark:</b> <see cref="dynamic">value</see> bus be a <see cref="bool">boolean type</see><br />
        /// <b>Remark:</b>  <see cref="string">String representation of a boolean value</see> or be casted to a boolean type<br />
        /// </summary>
        /// <param name="newValue">An object which contain boolean type or boolean in string representation</param>
        /// <returns>True if new setting has been applied</returns>
        public override bool SetValue(dynamic newValue)
        {
            // A boolean string is taken as its bool, as the remark above says.
            if (newValue is string text && bool.TryParse(text, out bool parsedValue))
            {
                newValue = parsedValue;
            }

            // The display is written first and the cache only on success, so a failed write leaves
            // the cached value unchanged.
            return SetFeatureValueToDisplay(newValue) && SetValueLocal(newValue);
        }

        /// <summary>
        /// Returns the cached value, which can lag behind changes made on the monitor itself.
        /// </summary>
        public override dynamic GetValue()
        {
            return GetValueLocal();
        }
    }
}
