using System;
using System.Collections.Generic;
using System.Linq;
using DisplayManagerCore.Defines;
using HP.ExternalDisplayControl.Enumerations;
using Serilog;

namespace DisplayManagerCore.Features
{
    /// <summary>
    /// Response-time-style enum for the USB-C mode, with names mapped to the exact sub-functions
    /// the display reported.
    /// </summary>
    public class UsbcConfigurationStatus : EnumFeatureDefinition
    {
        /// <summary>
        /// Private handle for the feature device
        /// </summary>
        private IFeatureDevice _device;

        /// <summary>
        /// Maps each display-reported name back to its sub-function so a set sends exactly what the
        /// display offered.
        /// </summary>
        private Dictionary<string, VCPSubFunction> _usbcConfigMappings;

        /// <summary>
        /// Default constructor
        /// </summary>
        /// <param name="device">An instance of type IFeatureDevice</param>
        /// <exception cref="ArgumentNullException"><see cref="device"/> cannot be null</exception>
        public UsbcConfigurationStatus(IFeatureDevice device) : base(FeatureName.UsbcConfigurationStatus, FeatureNameDefines.GetFeatureLabel(FeatureName.UsbcConfigurationStatus))
        {
            // Need a valid device to handle get USBC configuration into a monitor and to communicate with the monitor
            _device = device ?? throw new ArgumentNullException(nameof(device), @"Feature Device cannot be null");

            // Created before Initialize because Initialize fills it and later reads check it.
            _usbcConfigMappings = new Dictionary<string, VCPSubFunction>();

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
            var thisFeature =
                _device.GetDisplayControls().GetSupportedFeatures(_device.GetDeviceId())?.Find(s =>
                    s.MasterFeature == FeatureNameDefines.GetVCPMasterFunction((FeatureName)Name));
            var vcpSubFunctions = thisFeature?.SubFeatures;
            // An empty or missing sub-feature list leaves the feature uninitialized and therefore
            // unsupported.
            if (vcpSubFunctions == null || vcpSubFunctions.Count == 0)
            {
                return;
            }
            foreach (var subFeature in vcpSubFunctions)
            {
                // The lookup result is ignored, so the name it returns is used as a key even when
                // the lookup fails; a later sub-feature with the same name overwrites the earlier
                // one.
                FeatureValuesDefines.GetVCPSubFunctionString(FeatureName.UsbcConfigurationStatus, subFeature, out var name);
                _usbcConfigMappings[name] = subFeature;
            }

            if (!UpdatePossibleValues(_usbcConfigMappings.Keys.ToList()))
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

            _usbcConfigMappings.Clear();
            _usbcConfigMappings = null;

            base.Dispose();
        }

        /// <summary>
        /// Internal function which is triggering monitor API to get current USBC configuration
        /// </summary>
        /// <param name="value">OUTPUT: Contain current value of USBC Configuration Status expressed in string value</param>
        /// <returns>bool: <c>True</c> if USBC Configuration Status value is obtained from monitor. Otherwise, <c>false</c></returns>
        public override bool GetFeatureValueFromDisplay(out dynamic value)
        {
            // INIT OUTPUT(S)
            value = string.Empty;

            // Call the API to get current USBC configuration
            VCPSubFunction vcpSubFunction;
            if (!_device.GetDisplayControls().GetUSBCConfiguration(_device.GetDeviceId(), out vcpSubFunction))
            {
                return false;
            }
            // 0xFFFF means the display does not care: supported, but no value is cached.
            if ((int)vcpSubFunction == 0xFFFF)
            {
                return true;
            }
            FeatureValuesDefines.GetVCPSubFunctionString(FeatureName.UsbcConfigurationStatus, vcpSubFunction, out var outStringValue);

            // A reported value that was not in the supported list is treated as a failed read.
            if (string.IsNullOrEmpty(outStringValue) || !_usbcConfigMappings.ContainsKey(outStringValue))
            {
                return false;
            }

            // Set output(s)
            value = outStringValue;
            return true;
        }

        /// <summary>
        /// Internal function which is triggering monitor API to set current USBC configuration
        /// </summary>
        /// <param name="value">INPUT: New value of USBC Configuration Status expressed in string input (available in json file)</param>
        /// <returns>bool: <c>True</c> if new USBC Configuration Status value is set. Otherwise, <c>false</c></returns>
        public override bool SetFeatureValueToDisplay(dynamic value)
        {
            if (!IsValidValue(value))
            {
                return false;
            }

            string inputValue = value as string ?? string.Empty;
            // Only names collected during Initialize can be sent to the display.
            if (!_usbcConfigMappings.TryGetValue(inputValue, out var vcpSubFunction))
            {
                return false;
            }

            return _device.GetDisplayControls().SetUSBCConfiguration(_device.GetDeviceId(), vcpSubFunction);
        }

        /// <summary>
        /// Set a new USBC Configuration Status value.<br />
        /// <b>Remark:</b> <see cref="dynamic">value</see> will be a <see cref="string">string type</see><br />
        /// </summary>
        /// <param name="newValue">An object which contain string as parameter</param>
        /// <returns>True if new setting has been applied</returns>
        public override bool SetValue(dynamic newValue)
        {
            return SetFeatureValueToDisplay(newValue) && SetValueLocal(newValue);
        }

        /// <summary>
        /// Returns the cache; the display is requeried elsewhere.
        /// </summary>
        public override dynamic GetValue()
        {
            // Requery display happens in customization section.
            return GetValueLocal();
        }
    }
}
