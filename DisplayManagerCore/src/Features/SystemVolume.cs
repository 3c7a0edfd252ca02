using System;
using DisplayManagerCore.Defines;
using DisplayManagerCore.Features;
using HP.ExternalDisplayControl.Enumerations;
using HP.ExternalDisplayControl.Model;
using Serilog;

namespace DisplayManagerCore.Features
{
    /// <summary>
    /// Represents the System volume feature with volume capability 0 -100.<br />
    /// </summary>
    public class SystemVolume : IntFeatureDefinition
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
        public SystemVolume(IFeatureDevice device) : base(FeatureName.SystemVolume, FeatureNameDefines.GetFeatureLabel(FeatureName.SystemVolume), 0, 100)
        {
            // Need a valid device to handle audio controls and to communicate with the monitor
            _device = device ?? throw new ArgumentNullException(nameof(device), @"Feature Device cannot be null");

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
            // The master volume is cast to int so the cached value matches the int type SetValue
            // stores; this read always reports success.
            value = (int)_device.GetDisplayControls().AudioHandler.GetMasterVolume();
            return true;
        }

        /// <param name="value">INPUT: New value of Volume</param>
        /// <returns>bool: <c>True</c> if new Volume value is set. Otherwise, <c>false</c></returns>
        public override bool SetFeatureValueToDisplay(dynamic value)
        {
            // Only an int within 0-100 reaches the audio endpoint; a string must pass through
            // SetValue first.
            if (value is int volume && IsValidValue(volume))
            {
                _device.GetDisplayControls().AudioHandler.SetMasterVolume(volume);
                // The audio call gives no result, so success is reported unconditionally.
                return true;
            }

            return false;
        }

        /// <param name="newValue">An object which contain integer type or integer in string representation</param>
        /// <returns>True if new setting has been applied</returns>
        public override bool SetValue(dynamic newValue)
        {
            // Check for string value
            int newIntValue;
            // Accepts an int or an int string such as "42"; out-of-range values are still refused
            // in the display step.
            if (newValue is int)
            {
                newIntValue = (int)newValue;
            }
            else if (!int.TryParse(newValue as string, out newIntValue))
            {
                return false;
            }

            // The parsed int goes to both targets, so the cache always holds an int.
            return SetFeatureValueToDisplay(newIntValue) && SetValueLocal(newIntValue);
        }

        public override dynamic GetValue()
        {
            // Hardware behaviors(hotkey button) can't trigger the change.
            // To sync up, needs to query display, it will cause High latency, with risk to exceed 150ms timeout and get stuck, so use local cache.

            return GetValueLocal();
        }
    }
}
