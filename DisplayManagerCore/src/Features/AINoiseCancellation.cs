using System;
using DisplayManagerCore.Defines;
using HP.ExternalDisplayControl.Enumerations;

namespace DisplayManagerCore.Features
{
    /// <summary>
    /// Represents the AI Noise Cancellation Mode feature which will allow setting AI Noise cancellation mode.
    /// </summary>
    public class AINoiseCancellation : BoolFeatureDefinition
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
        public AINoiseCancellation(IFeatureDevice device) : base(FeatureName.AINoiseCancellation, FeatureNameDefines.GetFeatureLabel(FeatureName.AINoiseCancellation))
        {
            // Need a valid device to handle get AI noise cancellation into a monitor and to communicate with the monitor
            _device = device ?? throw new ArgumentNullException(nameof(device), @"Feature Device cannot be null");

            // Initialize Possible values
            Initialize();

            // Check support
            IsSupported = IsInitialized;

            // Update the local value
            if (IsSupported && GetFeatureValueFromDisplay(out var outValue))
            {
                SetValueLocal(outValue);
            }
        }

        /// <summary>
        /// Marks the feature initialized when the display lists its master function; sub-features
        /// are not examined.
        /// </summary>
        public override void Initialize()
        {
            var thisFeature =
                _device.GetDisplayControls().GetSupportedFeatures(_device.GetDeviceId())?.Find(s =>
                    s.MasterFeature == FeatureNameDefines.GetVCPMasterFunction((FeatureName)Name));
            
            if (thisFeature == null)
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

        public override bool GetFeatureValueFromDisplay(out dynamic value)
        {
            // INIT OUTPUT(S)
            value = null;

            var gotValue = _device.GetDisplayControls().GetAINoiseCancellation(_device.GetDeviceId(),
                out var vcpSubFunction);

            if (!gotValue)
            {
                return false;
            }

            // 0xFFFF means the display does not care: returns true with value null.
            if ((int)vcpSubFunction == 0xFFFF)
            {
                return true;
            }

            // A sub-function with no boolean mapping makes the read fail.
            var returnValue =
                FeatureValuesDefines.GetVCPSubFunctionBool((FeatureName)Name, vcpSubFunction, out var boolVcpSubFunction);

            if (!returnValue)
            {
                return false;
            }

            // Set output(s)
            value = boolVcpSubFunction;

            return true;
        }

        /// <summary>
        /// Internal function which is triggering monitor API to set AI Noise Cancellation value.
        /// </summary>
        /// <param name="value">INPUT: New value of AI Noise Cancellation Mode expressed in boolean input (enabled or disabled)</param>
        /// <returns>bool: <c>True</c> if new AI Noise Cancellation Mode value is set. Otherwise, <c>false</c></returns>
        public override bool SetFeatureValueToDisplay(dynamic value)
        {
            if (!IsValidValue(value))
            {
                return false;
            }

            // The direct cast assumes validation passed only booleans; a string would throw here.
            var vcpSubFunction = FeatureValuesDefines.GetVCPSubFunction((FeatureName)Name, (bool)value);
            // -1 is the sentinel for a state with no sub-function.
            if ((int)vcpSubFunction == -1)
            {
                return false;
            }

            return _device.GetDisplayControls().SetAINoiseCancellation(_device.GetDeviceId(), vcpSubFunction);
        }

        /// <summary>
        /// Set a new AI Noise Cancellation Mode value.<br />
        /// <b>Remark:</b> <see cref="dynamic">value</see> bus be a <see cref="bool">boolean type</see><br />
        /// <b>Remark:</b>  <see cref="string">String representation of a boolean value</see> or be casted to a boolean type<br />
        /// </summary>
        /// <param name="newValue">An object which contain boolean type or boolean in string representation</param>
        /// <returns>True if new setting has been applied</returns>
        public override bool SetValue(dynamic newValue)
        {
            // The cache is updated only after a successful write.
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
