using System;
using DisplayManagerCore.Defines;
using DisplayManagerCore.Features;
using HP.ExternalDisplayControl.Enumerations;
using HP.ExternalDisplayControl.Model;
using Serilog;

namespace DisplayManagerCore.Features
{
    /// <summary>
    /// Represents the Hardware Revision feature which exposes the hardware revision reported by the monitor.
    /// </summary>
    public class HardwareRevision : StringFeatureDefinition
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
        public HardwareRevision(IFeatureDevice device) : base(FeatureName.HardwareRevision, FeatureNameDefines.GetFeatureLabel(FeatureName.HardwareRevision))
        {
            // Need a valid device to handle get the hardware revision from a monitor and to communicate with the monitor
            _device = device ?? throw new ArgumentNullException(nameof(device), @"Feature Device cannot be null");

            // Stays null if no monitor helper exists, in which case the failure check below does
            // not fire.
            MonitorInfo monitorInfoFromDisplay = null;
            // Bail if we fail to load monitor info. Hardware Revision is unsupported
            if (_device.GetDisplayControls().MonitorHelperInstance?.GetMonitorInfo(_device.GetDeviceId(), out monitorInfoFromDisplay) == false)
            {
                // A failed monitor info read returns before IsSupported is set, leaving it at its
                // default.
                return;
            }

            // Initialize to get the values of the property
            // Client to check IsInitialized property after applying possible values in the WMI provider 
            IsSupported = SetValueLocal(monitorInfoFromDisplay?.FirmwareInfo?.HWRevision);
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
        /// Set a new Hardware Revision value.<br />
        /// </summary>
        /// <param name="newValue">Ignored, the value is read only</param>
        /// <returns>Returns false</returns>
        public override bool SetValue(dynamic newValue)
        {
            // Read-only: the value is fixed at construction and never written.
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
        /// Never re-read; the value read in the constructor is the only one.
        /// </summary>
        public override bool GetFeatureValueFromDisplay(out dynamic value)
        {
            value = null;
            // Return false as we do not support this to get the value from the display.
            return false;
        }
    }
}
