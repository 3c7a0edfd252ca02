using DisplayManagerCore.Defines;
using HP.ExternalDisplayControl.Enumerations;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DisplayManagerCore.Features
{
    /// <summary>
    /// Represents the Input Source feature.
    /// </summary>
    public class InputSource : EnumFeatureDefinition
    {
        /// <summary>
        /// Private handle for the feature device
        /// </summary>
        private IFeatureDevice _device;

        /// <summary>
        /// Private mapping between string value and vcp value retrieved from display.
        /// </summary>
        private Dictionary<string, VCPSubFunction> _inputSourceMappings;

        /// <summary>
        /// Default constructor
        /// </summary>
        /// <param name="device">An instance of type IFeatureDevice</param>
        /// <exception cref="ArgumentNullException"><see cref="device"/> cannot be null</exception>
        public InputSource(IFeatureDevice device) : base(FeatureName.InputSource, FeatureNameDefines.GetFeatureLabel(FeatureName.InputSource))
        {
            // Need a valid device to handle get input source into a monitor and to communicate with the monitor
            _device = device ?? throw new ArgumentNullException(nameof(device), @"Feature Device cannot be null");

            // Created before Initialize because Initialize fills it and reads depend on it.
            _inputSourceMappings = new Dictionary<string, VCPSubFunction>();

            // Initialize Possible values
            Initialize();

            if (IsInitialized)
            {
                // Check the support and Initialize possible values if possible
                IsSupported = GetFeatureValueFromDisplay(out var outValue);

                // Update the local value
                if (IsSupported)
                {
                    SetValueLocal(outValue);
                }
            }
        }

        /// <summary>
        /// Initializes the feature's possible values
        /// </summary>
        public override void Initialize()
        {
            // Get list of supported input sources.
            if (!_device.GetDisplayControls().GetSupportedInputSourceValues(_device.GetDeviceId(),
                    out var vcpSubFunctions))
            {
                return;
            }

            if (vcpSubFunctions == null || vcpSubFunctions.Count == 0)
            {
                return;
            }

            foreach (var supportedInput in vcpSubFunctions)
            {
                // Inputs with no known name are skipped; later duplicates of a name overwrite
                // earlier ones.
                if (FeatureValuesDefines.GetVCPSubFunctionString(FeatureName.InputSource, supportedInput, out var name))
                {
                    _inputSourceMappings[name] = supportedInput;
                }
            }

            // With no nameable inputs the list is empty; if the base definition rejects it, the
            // feature stays unsupported.
            if (!UpdatePossibleValues(_inputSourceMappings.Keys.ToList()))
            {
                return;
            }
            IsInitialized = true;
        }

        /// <summary>
        /// Clear local data
        /// </summary>
        public override void Dispose()
        {
            _device = null;

            IsSupported = false;

            _inputSourceMappings.Clear();
            _inputSourceMappings = null;

            base.Dispose();
        }

        /// <summary>
        /// Internal function which is triggering monitor API to get current input source.
        /// </summary>
        /// <param name="value">OUTPUT: Contain current value of Input Source expressed in string value</param>
        /// <returns>bool: <c>True</c> if Input Source value is obtained from monitor. Otherwise, <c>false</c></returns>
        public override bool GetFeatureValueFromDisplay(out dynamic value)
        {
            // INIT OUTPUT(S)
            value = string.Empty;

            // Call the API to get current input source
            VCPSubFunction vcpSubFunction;
            if (!_device.GetDisplayControls().GetInputSelect(_device.GetDeviceId(), out vcpSubFunction))
            {
                return false;
            }
            // 0xFFFF means the display does not care: supported, but no value is cached.
            if ((int)vcpSubFunction == 0xFFFF)
            {
                return true;
            }
            FeatureValuesDefines.GetVCPSubFunctionString(FeatureName.InputSource, vcpSubFunction, out var outStringValue);

            // A current input missing from the supported list counts as a failed read.
            if (string.IsNullOrEmpty(outStringValue) || !_inputSourceMappings.ContainsKey(outStringValue))
            {
                return false;
            }

            // Set output(s)
            value = outStringValue;
            return true;
        }

        /// <summary>
        /// Internal function which is triggering monitor API to set current input source
        /// </summary>
        /// <param name="value">INPUT: New value of Input Source expressed in string input (available in json file)</param>
        /// <returns>bool: <c>True</c> if new Input Source value is set. Otherwise, <c>false</c></returns>
        public override bool SetFeatureValueToDisplay(dynamic value)
        {
            if (!IsValidValue(value))
            {
                return false;
            }

            string inputValue = value as string ?? string.Empty;
            // Only names collected during Initialize can be sent, and each uses the exact
            // sub-function the display reported.
            if (!_inputSourceMappings.TryGetValue(inputValue, out var vcpSubFunction))
            {
                return false;
            }
            
            return _device.GetDisplayControls().SetInputSelect(_device.GetDeviceId(), vcpSubFunction);

        }

        /// <summary>
        /// Set a new Input Source value.<br />
        /// <b>Remark:</b> <see cref="dynamic">value</see> will be a <see cref="string">string type</see><br />
        /// </summary>
        /// <param name="newValue">An object which contain string as parameter</param>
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
