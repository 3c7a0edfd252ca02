/*
 * Presents the display's resolution as an enum feature whose options are the keys of a
 * resolution-to-refresh-rate map. Choosing a valid resolution raises OnNewRefreshRateList with
 * that resolution's rate list, which the owning compound feature wires to RefreshRate.Update. The
 * feature never writes to the display itself. Resolution changes reach the display through the
 * compound feature, which then calls SetValue here to keep the cache and the rate list in step.
 */
using DisplayManagerCore.Defines;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DisplayManagerCore.Features
{
    public class DisplayResolution : EnumFeatureDefinition
    {
        private IFeatureDevice _device;
        private readonly Dictionary<string, List<string>> _possibleRefreshRatesAndResolutions;
        public event Action<List<string>> OnNewRefreshRateList;

        public DisplayResolution(IFeatureDevice device, Action<List<string>> refreshRateUpdate, Dictionary<string, List<string>> possibleRefreshRatesAndResolutions) : base(FeatureName.Resolution, FeatureNameDefines.GetFeatureLabel(FeatureName.Resolution))
        {
            // No null check is made, unlike the other features in this namespace.
            _device = device;
            // The subscription is made before SetValue runs in the constructor, so the first event
            // already reaches the caller's handler.
            OnNewRefreshRateList += refreshRateUpdate;

            _possibleRefreshRatesAndResolutions = possibleRefreshRatesAndResolutions;
            // Resolutions stay in the display's own "WxH" form (for example "1920x1200"), the form of
            // the map keys, so the current resolution matches its key.
            IsSupported = GetFeatureValueFromDisplay(out object currentResolution);

            if (IsSupported)
            {
                // The options are the map's keys in the map's own order. SetValue is called only
                // if they were accepted.
                if (UpdatePossibleValues(_possibleRefreshRatesAndResolutions.Keys.ToList()))
                {
                    // Going through SetValue instead of SetValueLocal also fires the refresh-rate
                    // event, so the refresh rate feature gets its options during construction.
                    SetValue(currentResolution.ToString());
                    IsInitialized = true;
                }
            }
        }

        public override void Dispose()
        {
            _device = null;
            OnNewRefreshRateList = null;
            // The map is the same instance the caller passed in, so clearing it also empties the
            // caller's copy.
            _possibleRefreshRatesAndResolutions.Clear();
            IsSupported = false;

            base.Dispose();
        }

        public override bool GetFeatureValueFromDisplay(out object value)
        {
            if (!_device.GetDisplayControls().GetResolution(_device.GetDeviceId(), out string resolution))
            {
                value = null;
                return false;
            }
            value = resolution;

            return true;
        }

        public override bool SetFeatureValueToDisplay(object value)
        {
            // Writing a resolution on its own is not supported here, and the call always reports
            // failure.
            return false;
        }

        public override bool SetValue(object newValue)
        {
            if (!IsValidValue(newValue)) {
                return false;
            }

            // The lookup depends on the possible values being the map's keys. A valid value
            // therefore always indexes an existing list.
            OnNewRefreshRateList?.Invoke(_possibleRefreshRatesAndResolutions[newValue!.ToString()]);

            return SetValueLocal(newValue);
        }

        public override object GetValue()
        {
            return GetValueLocal();
        }
    }
}
