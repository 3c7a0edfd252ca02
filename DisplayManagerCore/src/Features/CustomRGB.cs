using DisplayManagerCore.Defines;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DisplayManagerCore.Features
{
    /// <summary>
    /// The red, green and blue gains as one compound setting; a write may name any of the three.
    /// </summary>
    public class CustomRGB : CompoundFeatureDefinition
    {
        private IFeatureDevice _device;

        public CustomRGB(IFeatureDevice device) : base(FeatureName.CustomRGB, FeatureNameDefines.GetFeatureLabel(FeatureName.CustomRGB))
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");

            AddSetting(new CustomRed(device));
            AddSetting(new CustomGreen(device));
            AddSetting(new CustomBlue(device));

            Initialize();
            // The compound is supported only if every gain is.
            IsSupported = IsInitialized && Settings.All(setting => setting.IsSupported);
        }

        public override void Dispose()
        {
            _device = null;
            IsSupported = false;

            base.Dispose();
        }

        public override bool GetFeatureValueFromDisplay(out object value)
        {
            var compoundSettings = new List<DisplaySetting>();
            foreach (var setting in Settings)
            {
                if (!setting.GetFeatureValueFromDisplay(out object val))
                {
                    value = null;
                    return false;
                }
                compoundSettings.Add(new DisplaySetting() { Name = setting.Label, Type = setting.Type.ToString().ToLower(), Value = val });
            }
            value = compoundSettings;
            return true;
        }

        public override bool SetFeatureValueToDisplay(object value)
        {
            if (!IsValidValue(value))
            {
                return false;
            }
            // Each named gain is written; the first refused one ends the write.
            return ((List<DisplaySetting>)value).All(newSetting => Settings.Find(s => s.Label == newSetting.Name).SetFeatureValueToDisplay(newSetting.Value));
        }

        public override bool SetValue(object newValue)
        {
            // The cache changes only after the display accepts the write.
            return SetFeatureValueToDisplay(newValue) && SetValueLocal(newValue);
        }

        public override object GetValue()
        {
            return Settings.Select(setting => new DisplaySetting() { Name = setting.Label, Type = setting.Type.ToString().ToLower(), Value = setting.GetValue() }).ToList();
        }
    }
}
