/*
 * Keeps the latest response of each kind for the remote app client so it can be sent again; it
 * holds only mutable fields, and the nullable ones stay null until a response is stored.
 */
using LensControlService.LensServiceApi.Messages;
using LensControlService.LensServiceApi.Messages.Dfu;

namespace LensControlService.LensServiceApi.SocketServer
{
    /// <summary>
    /// These are the last responses sent to the remote app client so resends are easy
    /// </summary>
    internal class ResponseCache
    {
        internal string SoftwareVersion { get; set; } = string.Empty;
        /// <summary>
        /// Null means no response of this kind is cached yet, and storing a new one replaces the
        /// old.
        /// </summary>
        internal SystemInformation? systemInformation;
        internal NetworkInformation? networkInformation;
        internal DeviceLibraryVersion? deviceLibraryVersion;
        internal DeviceList? deviceList;
        internal MtrOnboardingStatus? mtrOnboardingStatus;
        internal DfuAutomaticUpdateSettings? dfuAutomaticUpdate;
        internal MtrSetting? mtrSetting;
        internal MtrSettingsList? mtrSettingsList;
        internal DeviceSettings? deviceSettingsList;
        internal DeviceSetting? deviceSetting;
        internal DeviceLibraryLogConfiguration? deviceLibraryLog;
        internal AvailableDeviceFirmware? firmwareListForDevice;
        /// <summary>
        /// Each map starts empty rather than null and holds at most one entry per string key.
        /// </summary>
        internal Dictionary<string, DeviceSettingsMetadata> deviceSettingsMetadata = [];
        internal Dictionary<string, DfuExecutionStatus> dfuExecutionStatuses = [];
        internal Dictionary<string, DeviceDFUStatus> dfuAvailability = [];
        internal Messages.DeviceAttached? deviceAttached;
        internal Messages.DeviceUpdated? deviceUpdated;
        internal Messages.DeviceDetached? deviceDetached;
        internal AvailableSoftwareUpdate? availableSoftwareUpdate;
        /// <summary>
        /// Created up front, so it is never null at construction.
        /// </summary>
        internal SoftphonesList softphonesList = new SoftphonesList();
        internal SilentUpdateMode? silentUpdateMode;
        internal List<SoftphoneStatus> softphoneStatuses = [];
        /// <summary>
        /// Callers can lock on this to coordinate access; nothing here acquires it.
        /// </summary>
        internal object Lock { get; } = new object();
    }
}
