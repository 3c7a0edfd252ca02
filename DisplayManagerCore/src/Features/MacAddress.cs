using System;
using DisplayManagerCore.Defines;
using DisplayManagerCore.Features;
using HP.ExternalDisplayControl.Enumerations;
using Serilog;

namespace DisplayManagerCore.Features
{
    /// <summary>
    /// Represents the MAC Address feature.
    /// </summary>
    public class MacAddress : StringFeatureDefinition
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
        public MacAddress(IFeatureDevice device) : base(FeatureName.MacAddress, FeatureNameDefines.GetFeatureLabel(FeatureName.MacAddress))
        {
            // Need a valid device to handle get the MAC address from a monitor and to communicate with the monitor
            _device = device ?? throw new ArgumentNullException(nameof(device), @"Feature Device cannot be null");

            // Bail if we fail to get mac address info from monitor. This feature is unsupported
            if (!_device.GetDisplayControls().GetMACAddress(_device.GetDeviceId(), out var address))
            {
                // A failed read returns before IsSupported is set, leaving the feature
                // unsupported.
                return;
            }

            // Initialize to get the values of the property
            // Client to check IsInitialized property after applying possible values in the WMI provider 
            IsSupported = SetValueLocal(address);
            Initialize();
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
        /// Set a new MAC Address value.<br />
        /// </summary>
        /// <param name="newValue">Ignored, the value is read only</param>
        /// <returns>Returns false</returns>
        public override bool SetValue(dynamic newValue)
        {
            // Read-only: the address is fixed at construction.
            return false;
        }

        public override dynamic GetValue()
        {
            return GetValueLocal();
        }

        public override bool SetFeatureValueToDisplay(dynamic value)
        {
            // Return false as we do not support this to set to display.
            return false;
        }

        /// <summary>
        /// Never re-read; the constructor value is the only one.
        /// </summary>
        public override bool GetFeatureValueFromDisplay(out dynamic value)
        {
            value = null;
            // Return false as we do not support this to get from display.
            return false;
        }
    }
}
