using System;
using DisplayManagerCore.Defines;
using HP.ExternalDisplayControl.Enumerations;
using Serilog;

namespace DisplayManagerCore.Features
{
    /// <summary>
    /// Represents the Auto Switch Input Source feature which will allow the monitor to switch its input source automatically.
    /// The values can be :
    /// 0x00: Auto Switch Input Source OFF
    /// 0x01: Auto Switch Input Source ON
    /// 0xFFFF: Don't Care
    /// </summary>
    public class AutoSwitchInputSource : BoolFeatureDefinition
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
        public AutoSwitchInputSource(IFeatureDevice device) : base(FeatureName.AutoSwitchInputSource, FeatureNameDefines.GetFeatureLabel(FeatureName.AutoSwitchInputSource))
        {
            // Need a valid device to handle get auto switch input source into a monitor and to communicate with the monitor
            _device = device ?? throw new ArgumentNullException(nameof(device), @"Feature Device cannot be null");

            // Initialize runs before the first read so base setup is done before IsSupported is
            // decided.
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
        /// Internal function which is triggering monitor API to get current auto switch input source
        /// </summary>
        /// <param name="value">OUTPUT: Contain current value of Auto Switch Input Source expressed in boolean enabled/disabled</param>
        /// <returns>bool: <c>True</c> if Auto Switch Input Source value is obtained from monitor. Otherwise, <c>false</c></returns>
        public override bool GetFeatureValueFromDisplay(out dynamic value)
        {
            // INIT OUTPUT(S)
            value = null;

            // Call the API to get current auto switch input source
            VCPSubFunction vcpSubFunction;
            if (!_device.GetDisplayControls().GetInputAutoSwitch(_device.GetDeviceId(), out vcpSubFunction))
            {
                return false;
            }
            // 0xFFFF means the display does not care: supported, but value stays null and nothing
            // is cached.
            if ((int)vcpSubFunction == 0xFFFF)
            {
                return true;
            }

            // A sub-function with no boolean mapping makes the read fail.
            var returnValue = FeatureValuesDefines.GetVCPSubFunctionBool((FeatureName)Name, vcpSubFunction, out var boolVcpSubFunction);
            if (!returnValue)
            {
                return false;
            }

            // Set output(s)
            value = boolVcpSubFunction;

            return true;
        }

        /// <summary>
        /// Internal function which is triggering monitor API to set auto switch input source
        /// </summary>
        /// <param name="value">INPUT: New value of Auto Switch Input Source expressed in boolean input (enabled or disabled)</param>
        /// <returns>bool: <c>True</c> if Auto Switch Input Source value is set. Otherwise, <c>false</c></returns>
        public override bool SetFeatureValueToDisplay(dynamic value)
        {
            if (!IsValidValue(value))
            {
                return false;
            }

            // The direct cast assumes IsValidValue only passes booleans; SetValue already converts
            // strings.
            var vcpSubFunction = FeatureValuesDefines.GetVCPSubFunction((FeatureName)Name, (bool)value);
            // -1 is the sentinel for a state with no sub-function.
            if ((int)vcpSubFunction == -1)
            {
                return false;
            }

            return _device.GetDisplayControls().SetInputAutoSwitch(_device.GetDeviceId(), vcpSubFunction);
        }

        /// <summary>
        /// Set a new Auto Switch Input Source value.<br />
        /// <b>Remark:</b> <see cref="dynamic">value</see> bus be a <see cref="bool">boolean type</see><br />
        /// <b>Remark:</b>  <see cref="string">String representation of a boolean value</see> or be casted to a boolean type<br />
        /// </summary>
        /// <param name="newValue">An object which contain boolean type or boolean in string representation</param>
        /// <returns>True if new setting has been applied</returns>
        public override bool SetValue(dynamic newValue)
        {
            // Check for string value
            if (newValue is not bool newBoolValue && !bool.TryParse(newValue as string, out newBoolValue))
            {
                return false;
            }

            // The parsed bool, not the raw input, goes to the display and cache, so the cache
            // never holds a string.
            return SetFeatureValueToDisplay(newBoolValue) && SetValueLocal(newBoolValue);
        }

        public override dynamic GetValue()
        {
            return GetValueLocal();
        }
    }
}
