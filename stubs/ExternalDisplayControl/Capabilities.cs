// Stand-in for the display vendor's SDK (a device SDK not served by any package registry): the handlers behind
// IDisplayControls' properties, for the display's camera, the PC's audio endpoint, the colour gains and the
// monitor information.
using HP.ExternalDisplayControl.Enumerations;
using HP.ExternalDisplayControl.Model;
using HP.ExternalDisplayControl.Model.Camera;
using System.Collections.Generic;
using System.Linq;

namespace HP.ExternalDisplayControl.Capabilities
{
    /// <summary>
    /// The display's camera, addressed by its device path. Property writes must fall in the range and on a step.
    /// </summary>
    public class CameraHandler
    {
        private readonly string _devicePath;
        private Dictionary<string, CameraPropertyValues> _properties;
        private Dictionary<string, bool> _switches;
        private FOVType _fov;

        public CameraHandler(string devicePath)
        {
            _devicePath = devicePath;
            ExecuteCameraReset(devicePath);
        }

        public bool ExecuteCameraReset(string devicePath)
        {
            if (devicePath != _devicePath)
            {
                return false;
            }
            // Minimum, maximum, step and default of each UVC property.
            _properties = new[]
            {
                ("Brightness", 0, 255, 1, 128), ("Contrast", 0, 100, 1, 50), ("Saturation", 0, 100, 1, 64),
                ("WhiteBalance", 2800, 6500, 10, 4600), ("Pan", -10, 10, 1, 0), ("Tilt", -10, 10, 1, 0),
                ("Zoom", 100, 400, 10, 100), ("BackLightCompensation", 0, 1, 1, 0),
            }.ToDictionary(p => p.Item1, p => new CameraPropertyValues { Minimum = p.Item2, Maximum = p.Item3, SteppingDelta = p.Item4, CurrentValue = p.Item5 });
            _switches = new[] { "FaceAE", "BGBlur", "AutoFraming", "HDR", "AIFaceAE" }.ToDictionary(name => name, name => false);
            _fov = FOVType.Wide;
            return true;
        }

        private bool Get(string devicePath, string property, out CameraPropertyValues values)
        {
            var current = devicePath == _devicePath ? _properties[property] : null;
            values = current == null ? null : new CameraPropertyValues { Minimum = current.Minimum, Maximum = current.Maximum, SteppingDelta = current.SteppingDelta, CurrentValue = current.CurrentValue };
            return values != null;
        }

        private bool Set(string devicePath, string property, int value)
        {
            if (devicePath != _devicePath)
            {
                return false;
            }
            var current = _properties[property];
            if (value < current.Minimum || value > current.Maximum || (value - current.Minimum) % current.SteppingDelta != 0)
            {
                return false;
            }
            current.CurrentValue = value;
            return true;
        }

        private bool Get(string devicePath, string name, out bool status)
        {
            status = devicePath == _devicePath && _switches[name];
            return devicePath == _devicePath;
        }

        private bool Set(string devicePath, string name, bool status)
        {
            if (devicePath != _devicePath)
            {
                return false;
            }
            _switches[name] = status;
            return true;
        }

        public bool GetBrightnessStatus(string devicePath, out CameraPropertyValues values) => Get(devicePath, "Brightness", out values);
        public bool SetBrightnessStatus(string devicePath, int value) => Set(devicePath, "Brightness", value);
        public bool GetContrastStatus(string devicePath, out CameraPropertyValues values) => Get(devicePath, "Contrast", out values);
        public bool SetContrastStatus(string devicePath, int value) => Set(devicePath, "Contrast", value);
        public bool GetSaturationStatus(string devicePath, out CameraPropertyValues values) => Get(devicePath, "Saturation", out values);
        public bool SetSaturationStatus(string devicePath, int value) => Set(devicePath, "Saturation", value);
        public bool GetWhiteBalanceStatus(string devicePath, out CameraPropertyValues values) => Get(devicePath, "WhiteBalance", out values);
        public bool SetWhiteBalanceStatus(string devicePath, int value) => Set(devicePath, "WhiteBalance", value);
        public bool GetPanStatus(string devicePath, out CameraPropertyValues values) => Get(devicePath, "Pan", out values);
        public bool SetPanStatus(string devicePath, int value) => Set(devicePath, "Pan", value);
        public bool GetTiltStatus(string devicePath, out CameraPropertyValues values) => Get(devicePath, "Tilt", out values);
        public bool SetTiltStatus(string devicePath, int value) => Set(devicePath, "Tilt", value);
        public bool GetZoomStatus(string devicePath, out CameraPropertyValues values) => Get(devicePath, "Zoom", out values);
        public bool SetZoomStatus(string devicePath, int value) => Set(devicePath, "Zoom", value);
        public bool GetBackLightCompensationStatus(string devicePath, out CameraPropertyValues values) => Get(devicePath, "BackLightCompensation", out values);
        public bool SetBackLightCompensationStatus(string devicePath, int value) => Set(devicePath, "BackLightCompensation", value);

        public bool GetFaceAESupportStatus(string devicePath) => devicePath == _devicePath;
        public bool GetFaceAEStatus(string devicePath, out bool status) => Get(devicePath, "FaceAE", out status);
        public bool SetFaceAEStatus(string devicePath, bool status) => Set(devicePath, "FaceAE", status);
        public bool GetAICameraBGBlurStatus(string devicePath, out bool status) => Get(devicePath, "BGBlur", out status);
        public bool SetAICameraBGBlurStatus(string devicePath, bool status) => Set(devicePath, "BGBlur", status);
        public bool GetAICameraAutoFramingStatus(string devicePath, out bool status) => Get(devicePath, "AutoFraming", out status);
        public bool SetAICameraAutoFramingStatus(string devicePath, bool status) => Set(devicePath, "AutoFraming", status);
        public bool GetAICameraHDRStatus(string devicePath, out bool status) => Get(devicePath, "HDR", out status);
        public bool SetAICameraHDRStatus(string devicePath, bool status) => Set(devicePath, "HDR", status);
        public bool GetAICameraFaceAEStatus(string devicePath, out bool status) => Get(devicePath, "AIFaceAE", out status);
        public bool SetAICameraFaceAEStatus(string devicePath, bool status) => Set(devicePath, "AIFaceAE", status);

        public bool GetFOVStatus(string devicePath, out FOVType fov)
        {
            fov = _fov;
            return devicePath == _devicePath;
        }

        public bool SetFOVStatus(string devicePath, FOVType fov)
        {
            if (devicePath != _devicePath)
            {
                return false;
            }
            _fov = fov;
            return true;
        }
    }

    /// <summary>
    /// The PC's master audio endpoint.
    /// </summary>
    public class AudioHandler
    {
        private float _volume = 50f;
        private bool _mute;

        public float GetMasterVolume() => _volume;
        public void SetMasterVolume(int volume) => _volume = System.Math.Clamp(volume, 0, 100);
        public bool GetMasterVolumeMute() => _mute;
        public void SetMasterVolumeMute(bool mute) => _mute = mute;
    }

    /// <summary>
    /// The display's colour gains, which are VCP codes of the display.
    /// </summary>
    public class ColorPresetHandler
    {
        private readonly DisplayControls _display;

        public ColorPresetHandler(DisplayControls display)
        {
            _display = display;
        }

        public bool GetRGBGainValue(string deviceId, VCPMasterFunction gain, out int value) => _display.GetVCPFeatureValue(deviceId, gain, out value);
        public bool SetRGBGainValue(string deviceId, VCPMasterFunction gain, int value) => _display.SetVCPFeatureValue(deviceId, gain, value);
    }
}

namespace HP.ExternalDisplayControl.InformationElements
{
    /// <summary>
    /// The display's identity information.
    /// </summary>
    public class MonitorHelper
    {
        private readonly string _monitorId;

        public MonitorHelper(string monitorId)
        {
            _monitorId = monitorId;
        }

        public bool GetMonitorInfo(string deviceId, out MonitorInfo info)
        {
            // In this stub the monitor information is built on each call and holds only a fixed
            // hardware revision, whereas the display SDK reads the firmware information from the
            // connected display.
            info = deviceId == _monitorId ? new MonitorInfo { FirmwareInfo = new FirmwareInfo { HWRevision = "A00" } } : null;
            return info != null;
        }
    }
}
