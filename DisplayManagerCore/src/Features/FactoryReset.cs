using DisplayManagerCore.Defines;
using System;

namespace DisplayManagerCore.Features
{
    /// <summary>
    /// Action-style feature: writing any value restores the display's factory settings. The value itself is
    /// always true.
    /// </summary>
    public class FactoryReset : BoolFeatureDefinition
    {
        private IFeatureDevice _device;

        public FactoryReset(IFeatureDevice device) : base(FeatureName.FactoryReset, FeatureNameDefines.GetFeatureLabel(FeatureName.FactoryReset))
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");
            Initialize();
            IsSupported = _device.GetDisplayControls().GetSupportedFeatures(_device.GetDeviceId())?.Find(s => s.MasterFeature == FeatureNameDefines.GetVCPMasterFunction((FeatureName)Name)) != null;

            SetValueLocal(true);
        }

        public override void Dispose()
        {
            _device = null;
            IsSupported = false;

            base.Dispose();
        }

        public override bool GetFeatureValueFromDisplay(out object value)
        {
            value = true;
            return true;
        }

        public override bool SetFeatureValueToDisplay(object value)
        {
            // MCCS restores the factory defaults on any non-zero write to this code.
            return _device.GetDisplayControls().SetVCPFeatureValue(_device.GetDeviceId(), FeatureNameDefines.GetVCPMasterFunction((FeatureName)Name), 1);
        }

        public override bool SetValue(object newValue)
        {
            // After a reset, every setting is resynced from the device, as after a camera reset.
            return SetFeatureValueToDisplay(newValue) && RefreshAllSettings();
        }

        public override object GetValue()
        {
            return true;
        }

        bool RefreshAllSettings()
        {
            OSDSyncManager.SyncNow(_device.GetDeviceId());
            return true;
        }
    }
}
