using System;
using DisplayManagerCore.Defines;
using DisplayManagerCore.Features;
using HP.ExternalDisplayControl.Enumerations;
using HP.ExternalDisplayControl.Model;
using Serilog;

namespace DisplayManagerCore.Features
{
    /// <summary>
    /// Represents the Audio Mute feature which allows user to get and set system audio output mute status
    /// </summary>
    public class SystemMute : BoolFeatureDefinition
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
        public SystemMute(IFeatureDevice device) : base(FeatureName.SystemMute, FeatureNameDefines.GetFeatureLabel(FeatureName.SystemMute))
        {
            // Need a valid device to handle audio controls and to communicate with the monitor
            _device = device ?? throw new ArgumentNullException(nameof(device), @"Feature Device cannot be null");

            // Initialize runs before the first read so base setup is done.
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

        public override bool GetFeatureValueFromDisplay(out dynamic value)
        {
            // The system audio endpoint is read, not the monitor, so this always succeeds and the
            // feature is always supported.
            value = _device.GetDisplayControls().AudioHandler.GetMasterVolumeMute();
            return true;
        }

        /// <param name="value">INPUT: New value of Audio Mute expressed in boolean input (enabled or disabled)</param>
        /// <returns>bool: <c>True</c> if new Audio Mute value is set. Otherwise, <c>false</c></returns>
        public override bool SetFeatureValueToDisplay(dynamic value)
        {
            if (!IsValidValue(value))
            {
                return false;
            }

            bool enabled = false;

            // Any validated non-bool value is applied as unmuted.
            if (value is bool)
            {
                enabled = (bool)value;
            }
  
            // The audio call gives no result, so success is reported unconditionally.
            _device.GetDisplayControls().AudioHandler.SetMasterVolumeMute(enabled);

            return true;
        }

        /// <summary>
        /// Sets a new Audio Mute value.<br />
        /// <b>Remark:</b> <see cref="dynamic">value</see> bus be a <see cref="bool">boolean type</see><br />
        /// <b>Remark:</b>  <see cref="string">String representation of a boolean value</see> or be casted to a boolean type<br />
        /// </summary>
        /// <param name="newValue">An object which contain boolean type or boolean in string representation</param>
        /// <returns>True if new setting has been applied</returns>
        public override bool SetValue(dynamic newValue)
        {
            // Check for string value
            bool newBoolValue;
            // Accepts a bool or its string form; anything else is rejected before touching audio.
            if (newValue is bool)
            {
                newBoolValue = (bool)newValue;
            }
            else if (!bool.TryParse(newValue as string, out newBoolValue))
            {
                return false;
            }

            // The parsed bool goes to both targets, so the cache never holds a string.
            return SetFeatureValueToDisplay(newBoolValue) && SetValueLocal(newBoolValue);
        }

        public override dynamic GetValue()
        {
            // Hardware behaviors(hotkey button) can't trigger the change.
            // To sync up, needs to query display, it will cause High latency, with risk to exceed 150ms timeout and get stuck, so use local cache.

            return GetValueLocal();
        }
    }
}
