using System;
using System.Collections.Generic;
using DisplayManagerCore.Defines;
using HP.ExternalDisplayControl.Enumerations;
using Serilog;

namespace DisplayManagerCore.Features
{
    /// <summary>
    /// Represent the Response time feature, which allows the user to select an internal display's 
    /// response time, from among those supported by the display.<br />
    /// The supported modes are:<br />
    /// 0 - Normal<br />
    /// 1 - Fast<br />
    /// 2 - Fastest<br />
    /// 3 - Forced Normal<br />
    /// 4 - Forced Fast<br />
    /// 5 - Forced Fastest<br />
    /// 6 - Extreme (1 millisecond)<br />
    /// </summary>
    public class ResponseTime : EnumFeatureDefinition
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
        public ResponseTime(IFeatureDevice device) : base(FeatureName.ResponseTime, FeatureNameDefines.GetFeatureLabel(FeatureName.ResponseTime))
        {
            // Need a valid device to handle get response time into a monitor and to communicate with the monitor
            _device = device ?? throw new ArgumentNullException(nameof(device), @"Feature Device cannot be null");

            // Initialize Possible values
            Initialize();

            // Without a possible-values list the display is never queried and IsSupported keeps
            // its default.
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
            // Only sub-features the display reports for this feature's master function become
            // selectable values.
            var thisFeature =
                _device.GetDisplayControls().GetSupportedFeatures(_device.GetDeviceId())?.Find(s => s.MasterFeature == FeatureNameDefines.GetVCPMasterFunction((FeatureName)Name));
            var vcpSubFunctions = thisFeature?.SubFeatures;

            if (vcpSubFunctions == null)
            {
                return;
            }

            var supportedValuesList = new List<string>();

            foreach (var subFeature in vcpSubFunctions)
            {
                var returnValue =
                    FeatureValuesDefines.GetVCPSubFunctionString((FeatureName)Name, subFeature, out var name);
                
                // Sub-features with no known string name are dropped, so the list holds only
                // values that can be mapped back.
                if (returnValue)
                {
                    supportedValuesList.Add(name);
                }
            }

            // IsInitialized is set only after the possible values were accepted by the base
            // definition.
            if (!UpdatePossibleValues(supportedValuesList))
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

            base.Dispose();
        }

        /// <summary>
        /// Internal function which is triggering monitor API to get current response time
        /// </summary>
        /// <param name="value">OUTPUT: Contain current value of Response Time expressed in string value</param>
        /// <returns>bool: <c>True</c> if Response Time value is obtained from monitor. Otherwise, <c>false</c></returns>
        public override bool GetFeatureValueFromDisplay(out dynamic value)
        {
            // INIT OUTPUT(S)
            value = string.Empty;

            // Call the API to get current response time
            var vcpGetValue = _device.GetDisplayControls().GetResponseTime(_device.GetDeviceId(), out var outInputValue);
            // Only an explicit read failure is rejected here; other error codes fall through and
            // the sub-function is still decoded.
            if (vcpGetValue == VCPErrorCode.ERROR_VCP_READ_FAIL)
            {
                return false;
            }
            else if ((int)outInputValue == 0xFFFF)
            {
                return true;
            }
            var returnValue = FeatureValuesDefines.GetVCPSubFunctionString((FeatureName)Name, outInputValue, out var outStringValue);

            if (!returnValue)
            {
                return false;
            }

            // Set output(s)
            value = outStringValue;

            return true;
        }

        /// <summary>
        /// Internal function which is triggering monitor API to set current response time
        /// </summary>
        /// <param name="value">INPUT: New value of Response Time expressed in string input (available in json file)</param>
        /// <returns>bool: <c>True</c> if new Response Time value is set. Otherwise, <c>false</c></returns>
        public override bool SetFeatureValueToDisplay(dynamic value)
        {
            if (!IsValidValue(value))
            {
                return false;
            }

            // A non-string value becomes the empty string, which fails the sub-function lookup
            // below.
            string inputValue = value as string ?? string.Empty;
            var vcpSubFunction = FeatureValuesDefines.GetVCPSubFunction((FeatureName)Name, inputValue);
            if ((int)vcpSubFunction == -1)
            {
                return false;
            }

            return _device.GetDisplayControls().SetResponseTime(_device.GetDeviceId(), vcpSubFunction) == VCPErrorCode.ERROR_NONE;
        }

        /// <summary>
        /// Set a new Response Time value.<br />
        /// <b>Remark:</b> <see cref="dynamic">value</see> will be a <see cref="string">string type</see><br />
        /// </summary>
        /// <param name="newValue">An object which contain string as parameter</param>
        /// <returns>True if new setting has been applied</returns>
        public override bool SetValue(dynamic newValue)
        {
            // The cache is updated only when the display write succeeds.
            return SetFeatureValueToDisplay(newValue) && SetValueLocal(newValue);
        }

        public override dynamic GetValue()
        {
            //Hardware behaviors(hotkey button) can't trigger the change.
            //To sync up, needs to query display, it will cause High latency, with risk to exceed 150ms timeout and get stuck, so use local cache.

            return GetValueLocal();
        }
    }
}
