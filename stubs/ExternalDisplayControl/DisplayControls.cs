// Stand-in for the display vendor's SDK (a device SDK not served by any package registry): one simulated display
// and its camera, holding their values in memory. The display keeps one value per VCP code, takes only values in
// a code's range or list, and reports its capabilities, display modes and camera ranges from the same tables.
using HP.ExternalDisplayControl.Capabilities;
using HP.ExternalDisplayControl.Enumerations;
using HP.ExternalDisplayControl.InformationElements;
using HP.ExternalDisplayControl.Interfaces;
using HP.ExternalDisplayControl.Model;
using System.Collections.Generic;
using System.Linq;

namespace HP.ExternalDisplayControl
{
    public class DisplayControls : IDisplayControls
    {
        // Continuous codes take 0..maximum.
        private static readonly Dictionary<VCPMasterFunction, int> Maximums = new()
        {
            { VCPMasterFunction.VCP_FEATURE_LUMINANCE, 100 },
            { VCPMasterFunction.VCP_FEATURE_CONTRAST, 100 },
            { VCPMasterFunction.VCP_FEATURE_SHARPNESS, 100 },
            { VCPMasterFunction.VCP_FEATURE_CUSTOM_RED_GAIN, 255 },
            { VCPMasterFunction.VCP_FEATURE_CUSTOM_GREEN_GAIN, 255 },
            { VCPMasterFunction.VCP_FEATURE_CUSTOM_BLUE_GAIN, 255 },
        };

        // Codes with named values take one of their list; the first entry is the factory default.
        private static readonly Dictionary<VCPMasterFunction, List<VCPSubFunction>> Choices = new()
        {
            { VCPMasterFunction.VCP_FEATURE_INPUT_SELECT, new() { VCPSubFunction.SUB_FUNCTION_0F_DISPLAYPORT_1, VCPSubFunction.SUB_FUNCTION_11_HDMI_1, VCPSubFunction.SUB_FUNCTION_12_HDMI_2, VCPSubFunction.SUB_FUNCTION_1B_USB_C } },
            { VCPMasterFunction.VCP_FEATURE_COLOR_PRESET, new() { VCPSubFunction.SUB_FUNCTION_17_DEFAULT, VCPSubFunction.SUB_FUNCTION_18_SRGB, VCPSubFunction.SUB_FUNCTION_22_P3_VK240pHDR, VCPSubFunction.SUB_FUNCTION_27_DCI_P3, VCPSubFunction.SUB_FUNCTION_0B_USER_1 } },
            { VCPMasterFunction.VCP_FEATURE_RESPONSE_TIME, new() { VCPSubFunction.SUB_FUNCTION_00_NORMAL, VCPSubFunction.SUB_FUNCTION_01_FAST, VCPSubFunction.SUB_FUNCTION_02_FASTEST, VCPSubFunction.SUB_FUNCTION_06_EXTREME } },
            { VCPMasterFunction.VCP_FEATURE_USBC_CONFIGURATION, new() { VCPSubFunction.SUB_FUNCTION_01_USB3, VCPSubFunction.SUB_FUNCTION_02_USB2 } },
            { VCPMasterFunction.VCP_FEATURE_POWER_MODE, new() { VCPSubFunction.SUB_FUNCTION_01_ON, VCPSubFunction.SUB_FUNCTION_04_OFF } },
            { VCPMasterFunction.VCP_FEATURE_AUTO_SLEEP, new() { VCPSubFunction.SUB_FUNCTION_01_ON, VCPSubFunction.SUB_FUNCTION_02_OFF } },
            { VCPMasterFunction.VCP_FEATURE_DYNAMIC_CONTRAST, new() { VCPSubFunction.SUB_FUNCTION_04_OFF, VCPSubFunction.SUB_FUNCTION_08_ON } },
            { VCPMasterFunction.VCP_FEATURE_AUTO_BRIGHTNESS, new() { VCPSubFunction.SUB_FUNCTION_00_OFF, VCPSubFunction.SUB_FUNCTION_01_ON } },
            { VCPMasterFunction.VCP_FEATURE_BLACK_STRETCH, new() { VCPSubFunction.SUB_FUNCTION_00_OFF, VCPSubFunction.SUB_FUNCTION_01_ON } },
            { VCPMasterFunction.VCP_FEATURE_HOT_PLUG_DETECTION, new() { VCPSubFunction.SUB_FUNCTION_01_ON, VCPSubFunction.SUB_FUNCTION_00_OFF } },
            { VCPMasterFunction.VCP_FEATURE_AUTO_SWITCH_INPUT, new() { VCPSubFunction.SUB_FUNCTION_01_ON, VCPSubFunction.SUB_FUNCTION_00_OFF } },
            { VCPMasterFunction.VCP_FEATURE_AI_NOISE_CANCELLATION, new() { VCPSubFunction.SUB_FUNCTION_00_OFF, VCPSubFunction.SUB_FUNCTION_01_ON } },
        };

        // Refresh rate (Hz) to the resolutions the simulated panel drives at that rate.
        private static readonly Dictionary<int, List<string>> Modes = new()
        {
            { 60, new() { "2560x1440", "1920x1080", "1280x720" } },
            { 75, new() { "1920x1080", "1280x720" } },
        };

        private readonly string _monitorId;
        private readonly Dictionary<VCPMasterFunction, int> _values = new();
        private string _resolution;
        private int _frequency;

        public CameraHandler CameraHandler { get; }
        public AudioHandler AudioHandler { get; } = new AudioHandler();
        public ColorPresetHandler ColorPreset { get; }
        public MonitorHelper MonitorHelperInstance { get; }

        /// <summary>
        /// A display answering to <paramref name="monitorId"/>, with its camera at <paramref name="cameraPath"/>.
        /// </summary>
        public DisplayControls(string monitorId, string cameraPath)
        {
            _monitorId = monitorId;
            CameraHandler = new CameraHandler(cameraPath);
            ColorPreset = new ColorPresetHandler(this);
            MonitorHelperInstance = new MonitorHelper(monitorId);
            RestoreFactoryDefaults();
        }

        private void RestoreFactoryDefaults()
        {
            foreach (var maximum in Maximums)
            {
                _values[maximum.Key] = maximum.Key == VCPMasterFunction.VCP_FEATURE_LUMINANCE ? 80 : maximum.Value / 2;
            }
            foreach (var choice in Choices)
            {
                _values[choice.Key] = (int)choice.Value[0];
            }
            _resolution = "1920x1080";
            _frequency = 60;
        }

        public List<VCPMasterFeature> GetSupportedFeatures(string deviceId)
        {
            if (deviceId != _monitorId)
            {
                return null;
            }
            var features = Maximums.Keys.Select(code => new VCPMasterFeature { MasterFeature = code, SubFeatures = new List<VCPSubFunction>() })
                .Concat(Choices.Select(choice => new VCPMasterFeature { MasterFeature = choice.Key, SubFeatures = choice.Value.ToList() }))
                .ToList();
            features.Add(new VCPMasterFeature { MasterFeature = VCPMasterFunction.VCP_FEATURE_FACTORY_RESET, SubFeatures = new List<VCPSubFunction>() });
            return features;
        }

        public bool GetVCPFeatureValue(string deviceId, VCPMasterFunction feature, out int value)
        {
            value = 0;
            return deviceId == _monitorId && _values.TryGetValue(feature, out value);
        }

        public bool SetVCPFeatureValue(string deviceId, VCPMasterFunction feature, int value)
        {
            if (deviceId != _monitorId)
            {
                return false;
            }
            // MCCS: any non-zero write to code 0x04 restores the factory defaults.
            if (feature == VCPMasterFunction.VCP_FEATURE_FACTORY_RESET)
            {
                if (value != 0)
                {
                    RestoreFactoryDefaults();
                }
                return value != 0;
            }
            bool accepted = Maximums.TryGetValue(feature, out int maximum)
                ? value >= 0 && value <= maximum
                : Choices.TryGetValue(feature, out var choices) && choices.Contains((VCPSubFunction)value);
            if (accepted)
            {
                _values[feature] = value;
            }
            return accepted;
        }

        private bool Get(string deviceId, VCPMasterFunction feature, out VCPSubFunction value)
        {
            bool read = GetVCPFeatureValue(deviceId, feature, out int raw);
            value = read ? (VCPSubFunction)raw : VCPSubFunction.SUB_FUNCTION_NOT_FOUND;
            return read;
        }

        private bool Set(string deviceId, VCPMasterFunction feature, VCPSubFunction value) => SetVCPFeatureValue(deviceId, feature, (int)value);

        private static VCPErrorCode Status(bool ok, VCPErrorCode failure) => ok ? VCPErrorCode.ERROR_NONE : failure;

        public bool GetBrightness(string deviceId, out int value) => GetVCPFeatureValue(deviceId, VCPMasterFunction.VCP_FEATURE_LUMINANCE, out value);
        public bool SetBrightness(string deviceId, int value) => SetVCPFeatureValue(deviceId, VCPMasterFunction.VCP_FEATURE_LUMINANCE, value);

        public bool GetSupportedInputSourceValues(string deviceId, out List<VCPSubFunction> values)
        {
            values = deviceId == _monitorId ? Choices[VCPMasterFunction.VCP_FEATURE_INPUT_SELECT].ToList() : null;
            return values != null;
        }

        public bool GetInputSelect(string deviceId, out VCPSubFunction value) => Get(deviceId, VCPMasterFunction.VCP_FEATURE_INPUT_SELECT, out value);
        public bool SetInputSelect(string deviceId, VCPSubFunction value) => Set(deviceId, VCPMasterFunction.VCP_FEATURE_INPUT_SELECT, value);
        public bool GetAINoiseCancellation(string deviceId, out VCPSubFunction value) => Get(deviceId, VCPMasterFunction.VCP_FEATURE_AI_NOISE_CANCELLATION, out value);
        public bool SetAINoiseCancellation(string deviceId, VCPSubFunction value) => Set(deviceId, VCPMasterFunction.VCP_FEATURE_AI_NOISE_CANCELLATION, value);
        public bool GetInputAutoSwitch(string deviceId, out VCPSubFunction value) => Get(deviceId, VCPMasterFunction.VCP_FEATURE_AUTO_SWITCH_INPUT, out value);
        public bool SetInputAutoSwitch(string deviceId, VCPSubFunction value) => Set(deviceId, VCPMasterFunction.VCP_FEATURE_AUTO_SWITCH_INPUT, value);
        public bool GetUSBCConfiguration(string deviceId, out VCPSubFunction value) => Get(deviceId, VCPMasterFunction.VCP_FEATURE_USBC_CONFIGURATION, out value);
        public bool SetUSBCConfiguration(string deviceId, VCPSubFunction value) => Set(deviceId, VCPMasterFunction.VCP_FEATURE_USBC_CONFIGURATION, value);
        public bool GetDynamicContrast(string deviceId, ref VCPSubFunction value) => Get(deviceId, VCPMasterFunction.VCP_FEATURE_DYNAMIC_CONTRAST, out value);
        public bool SetDynamicContrast(string deviceId, VCPSubFunction value) => Set(deviceId, VCPMasterFunction.VCP_FEATURE_DYNAMIC_CONTRAST, value);

        public VCPErrorCode GetAutoSleepModeStatus(string deviceId, out VCPSubFunction value) => Status(Get(deviceId, VCPMasterFunction.VCP_FEATURE_AUTO_SLEEP, out value), VCPErrorCode.ERROR_VCP_READ_FAIL);
        public VCPErrorCode SetAutoSleepModeStatus(string deviceId, VCPSubFunction value) => Status(Set(deviceId, VCPMasterFunction.VCP_FEATURE_AUTO_SLEEP, value), VCPErrorCode.ERROR_VCP_WRITE_FAIL);
        public VCPErrorCode GetResponseTime(string deviceId, out VCPSubFunction value) => Status(Get(deviceId, VCPMasterFunction.VCP_FEATURE_RESPONSE_TIME, out value), VCPErrorCode.ERROR_VCP_READ_FAIL);
        public VCPErrorCode SetResponseTime(string deviceId, VCPSubFunction value) => Status(Set(deviceId, VCPMasterFunction.VCP_FEATURE_RESPONSE_TIME, value), VCPErrorCode.ERROR_VCP_WRITE_FAIL);

        public bool GetPowerConsumption(string deviceId, out string value)
        {
            // The simulated panel draws 12 W plus up to 20 W for the backlight.
            value = GetBrightness(deviceId, out int brightness) ? $"{12 + brightness / 5} W" : null;
            return value != null;
        }

        public bool GetMACAddress(string deviceId, out string value)
        {
            // In this stub the MAC address is a fixed string for the simulated display, whereas
            // the display SDK reports the address read from the connected display.
            value = deviceId == _monitorId ? "02-00-00-00-00-01" : null;
            return value != null;
        }

        public bool GetResolution(string deviceId, out string value)
        {
            value = deviceId == _monitorId ? _resolution : null;
            return value != null;
        }

        public bool GetFrequency(string deviceId, out string value)
        {
            value = deviceId == _monitorId ? _frequency.ToString() : null;
            return value != null;
        }

        public bool GetSupportedResolutionFrequencyCollection(string deviceId, out Dictionary<int, List<string>> resolutionsByRate)
        {
            resolutionsByRate = deviceId == _monitorId ? Modes.ToDictionary(mode => mode.Key, mode => mode.Value.ToList()) : null;
            return resolutionsByRate != null;
        }

        public ErrorCode SetResolutionAndFrequency(string deviceId, string resolution, int frequency)
        {
            // Only a mode the panel offers is taken.
            if (deviceId != _monitorId || !Modes.TryGetValue(frequency, out var resolutions) || !resolutions.Contains(resolution))
            {
                return ErrorCode.ERR_CODE_NOT_SUPPORTED;
            }
            _resolution = resolution;
            _frequency = frequency;
            return ErrorCode.ERR_CODE_NO_ERROR;
        }
    }
}
