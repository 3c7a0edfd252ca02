// Stand-in for the display vendor's SDK (a device SDK not served by any package registry): the display control
// contract, with the members DisplayManagerCore calls. Every call takes the display's device id first.
using HP.ExternalDisplayControl.Capabilities;
using HP.ExternalDisplayControl.Enumerations;
using HP.ExternalDisplayControl.InformationElements;
using HP.ExternalDisplayControl.Model;
using System.Collections.Generic;

namespace HP.ExternalDisplayControl.Interfaces
{
    public interface IDisplayControls
    {
        CameraHandler CameraHandler { get; }
        AudioHandler AudioHandler { get; }
        ColorPresetHandler ColorPreset { get; }
        MonitorHelper MonitorHelperInstance { get; }

        List<VCPMasterFeature> GetSupportedFeatures(string deviceId);
        bool GetVCPFeatureValue(string deviceId, VCPMasterFunction feature, out int value);
        bool SetVCPFeatureValue(string deviceId, VCPMasterFunction feature, int value);

        bool GetBrightness(string deviceId, out int value);
        bool SetBrightness(string deviceId, int value);
        bool GetSupportedInputSourceValues(string deviceId, out List<VCPSubFunction> values);
        bool GetInputSelect(string deviceId, out VCPSubFunction value);
        bool SetInputSelect(string deviceId, VCPSubFunction value);
        bool GetAINoiseCancellation(string deviceId, out VCPSubFunction value);
        bool SetAINoiseCancellation(string deviceId, VCPSubFunction value);
        bool GetInputAutoSwitch(string deviceId, out VCPSubFunction value);
        bool SetInputAutoSwitch(string deviceId, VCPSubFunction value);
        bool GetUSBCConfiguration(string deviceId, out VCPSubFunction value);
        bool SetUSBCConfiguration(string deviceId, VCPSubFunction value);
        bool GetDynamicContrast(string deviceId, ref VCPSubFunction value);
        bool SetDynamicContrast(string deviceId, VCPSubFunction value);
        VCPErrorCode GetAutoSleepModeStatus(string deviceId, out VCPSubFunction value);
        VCPErrorCode SetAutoSleepModeStatus(string deviceId, VCPSubFunction value);
        VCPErrorCode GetResponseTime(string deviceId, out VCPSubFunction value);
        VCPErrorCode SetResponseTime(string deviceId, VCPSubFunction value);

        bool GetPowerConsumption(string deviceId, out string value);
        bool GetMACAddress(string deviceId, out string value);
        bool GetResolution(string deviceId, out string value);
        bool GetFrequency(string deviceId, out string value);
        bool GetSupportedResolutionFrequencyCollection(string deviceId, out Dictionary<int, List<string>> resolutionsByRate);
        ErrorCode SetResolutionAndFrequency(string deviceId, string resolution, int frequency);
    }
}
