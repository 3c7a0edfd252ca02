/*
 * Combines resolution and refresh rate into one compound feature whose value is a list of
 * DisplaySetting entries keyed by child label. Construction reads the display's
 * frequency-to-resolutions map, inverts it into resolution-to-rates, and creates a RefreshRate and
 * a DisplayResolution wired together through RefreshRate.Update. SetFeatureValueToDisplay resolves
 * the requested pair, falling back to current values and to a supported rate, and writes both in
 * one display call. SetValue then updates each child's cache, using the refresh rate that was
 * actually written.
 */
using DisplayManagerCore.Defines;
using HP.ExternalDisplayControl.Model;
using Newtonsoft.Json.Linq;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DisplayManagerCore.Features
{
    public class ResolutionAndRefreshRate : CompoundFeatureDefinition
    {
        private readonly Dictionary<string, List<string>> _possibleRefreshRatesAndResolutions;
        private IFeatureDevice _device;
        private string _writtenRefreshRate;

        public ResolutionAndRefreshRate(IFeatureDevice device) : base(FeatureName.ResolutionAndRefreshRate, FeatureNameDefines.GetFeatureLabel(FeatureName.ResolutionAndRefreshRate))
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");

            // Reads supported resolutions per frequency; if the call fails, the constructor stops
            // and the map field stays null.
            IsSupported = _device.GetDisplayControls().GetSupportedResolutionFrequencyCollection(_device.GetDeviceId(), out Dictionary<int, List<string>> resolutionsMap);
            if (!IsSupported)
            {
                return;
            }

            // Resolution-keyed map shared with DisplayResolution and used by
            // SetFeatureValueToDisplay to check rate choices.
            _possibleRefreshRatesAndResolutions = InvertResolutionFrequencyDictionary(resolutionsMap);


            // RefreshRate is built first so its Update can be passed in. DisplayResolution's
            // constructor calls SetValue, which invokes Update and fills the rate options.
            RefreshRate refreshRate = new(device);
            DisplayResolution displayResolution = new(device, refreshRate.Update, _possibleRefreshRatesAndResolutions);

            // The order of Settings here sets the order of entries in GetValue and
            // GetFeatureValueFromDisplay: refresh rate, then resolution.
            AddSetting(refreshRate);
            AddSetting(displayResolution);

            // Supported only if the display call and every child report support.
            foreach (var setting in Settings)
            {
                IsSupported &= setting.IsSupported;
            }

            if (!IsSupported)
            {
                return;
            }

            IsInitialized = true;
        }

        public override void Dispose()
        {
            _device = null;
            IsSupported = false;
            IsInitialized = false;

            base.Dispose();
        }

        public override bool SetValue(object newValue)
        {
            // The display write happens first, and no child cache changes if it fails.
            if (!SetFeatureValueToDisplay(newValue))
            {
                return false;
            }

            bool ret = true;
            ((List<DisplaySetting>)newValue).ForEach(delegate (DisplaySetting newSetting) {
                // The refresh rate entry is swapped for the rate actually written. For example, a
                // request for 1280x720 at "75", where that resolution lists only "60", writes "60"
                // and stores "60" in the child.
                object settingValue = newSetting.Name == FeatureNameDefines.GetFeatureLabel(FeatureName.RefreshRate) ? _writtenRefreshRate : newSetting.Value;
                // Children are found by label. Setting the resolution child also fires its event,
                // which makes the refresh rate child re-read the display frequency. Every entry is
                // attempted even after a failure.
                if (!Settings.Find(v => v.Label == newSetting.Name).SetValue(settingValue))
                {
                    ret = false;
                }
            });

            return ret;
        }

        public override object GetValue()
        {
            var compoundSettings = new List<DisplaySetting>();
            Settings.ForEach(delegate (FeatureDefinition setting)
            {
                // Builds the value from cached child values, with the type stored as text.
                compoundSettings.Add(new DisplaySetting() { Name = setting.Label, Type = setting.Type.ToString(), Value = setting.GetValue() });
            });

            return compoundSettings;
        }

        public override bool GetFeatureValueFromDisplay(out object value)
        {
            var compoundSettings = new List<DisplaySetting>();

            // Any child that fails to read makes the whole read fail with a null value.
            foreach (var setting in Settings)
            {
                if (setting.GetFeatureValueFromDisplay(out object val))
                {
                    compoundSettings.Add(new DisplaySetting() { Name = setting.Label, Type = setting.Type.ToString(), Value = val });
                }
                else
                {
                    value = null;
                    return false;
                }
            }

            value = compoundSettings;
            return true;
        }

        public override bool SetFeatureValueToDisplay(object value)
        {
            if (!IsValidValue(value))
            {
                Log.Warning("Invalid value passed to SetFeatureValueToDisplay for ResolutionAndRefreshRate");
                return false;
            }

            object resolution, refreshRate;
            // A missing resolution entry falls back to the resolution child's cached value, so
            // callers can send only the part they change.
            resolution = (value as List<DisplaySetting>)?.FirstOrDefault(s => s.Name == FeatureNameDefines.GetFeatureLabel(FeatureName.Resolution))?.Value;
            if (resolution == null)
            {
                resolution = Settings.Find(setting => (FeatureName)setting.Name == FeatureName.Resolution).GetValue();
            }


            // The refresh rate falls back to the cached value in the same way.
            refreshRate = (value as List<DisplaySetting>)?.FirstOrDefault(s => s.Name == FeatureNameDefines.GetFeatureLabel(FeatureName.RefreshRate))?.Value;
            if (refreshRate == null)
            {
                refreshRate = Settings.Find(setting => (FeatureName)setting.Name == FeatureName.RefreshRate).GetValue();
            }

            // An unsupported rate is replaced by the first listed rate, which is the highest
            // because the lists are sorted in descending order. For example, with "1920x1200"
            // mapped to "75" and "60", a request for "144" becomes "75".
            if (!_possibleRefreshRatesAndResolutions[resolution as string].Contains(refreshRate as string))
            {
                refreshRate = _possibleRefreshRatesAndResolutions[resolution as string].FirstOrDefault();
            }

            // The display call takes an integer rate, so a non-numeric rate stops here before any
            // write.
            if (!int.TryParse(refreshRate as string, out int refreshRateInt))
            {
                Log.Warning("Failed to parse refresh rate {RefreshRate} to int", refreshRate);
                return false;
            }

            // Kept so that SetValue can cache the substituted rate, not the requested one.
            _writtenRefreshRate = refreshRate as string;
            Log.Information("Setting resolution to {Resolution} and refresh rate to {RefreshRate}", resolution, refreshRate);
            // Success means only that the display returned ERR_CODE_NO_ERROR.
            return _device.GetDisplayControls().SetResolutionAndFrequency(_device.GetDeviceId(), (string)resolution, refreshRateInt) == HP.ExternalDisplayControl.Enumerations.ErrorCode.ERR_CODE_NO_ERROR;
        }

        // Example input:
        // { 60: { "1920x1200", "1280x720" }, 75: { "1920x1200", "1280x720" } }
        // Example output:
        // { "1920x1200": { 75, 60 }, "1280x720": { 75, 60 } }

        public static Dictionary<string, List<string>> InvertResolutionFrequencyDictionary(Dictionary<int, List<string>> input)
        {

            // Each resolution gets one list, which collects every frequency that includes that
            // resolution.
            Dictionary<string, List<string>> result = new();

            // Invert the dictionary
            foreach (var kvp in input)
            {
                int refreshRate = kvp.Key;

                foreach (var resolution in kvp.Value)
                {
                    // A resolution's list is created the first time it appears under any
                    // frequency.
                    if (!result.ContainsKey(resolution))
                    {
                        result[resolution] = new List<string>();
                    }

                    // Frequencies are stored as strings. A resolution listed twice under one
                    // frequency gets that rate twice.
                    result[resolution].Add(refreshRate.ToString());
                }
            }

            // Sort the refresh rates in descending order for each resolution
            foreach (var key in result.Keys.ToList())
            {
                // Compares rates numerically, so "120" sorts above "75" even though it would come
                // first as text.
                result[key] = result[key]
                    .OrderByDescending(r => int.Parse(r))
                    .ToList();
            }

            // Sort the output dictionary by the resolution
            var sortedResult = result
                .OrderByDescending(kvp => // Sort by resolution (W x H)
                {
                    // split the resolution and convert both halves to ints to compare
                    var parts = kvp.Key.Split('x', 'X');
                    // Keys must be two integers separated by 'x' or 'X'. Any other form throws
                    // here.
                    int w = int.Parse(parts[0]);
                    int h = int.Parse(parts[1]);
                    // Tuples compare width first and then height, so 1920x1200 sorts before
                    // 1920x1080, which sorts before 1280x720.
                    return (w, h);
                })
                .ToDictionary(kvp => kvp.Key, kvp => kvp.Value); // Reconstruct

            // Clear the intermediate dictionary
            result.Clear();

            // The result is built in sorted order, and DisplayResolution takes its option list
            // from this dictionary's Keys.
            return sortedResult;
        }

    }
}
