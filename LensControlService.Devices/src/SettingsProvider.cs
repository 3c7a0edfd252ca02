/*
 * Serves the settings of one attached device, routing each request by setting name to a registered
 * SettingConfigBase handler or, failing that, to the device operations. Every setting handed out,
 * whether read singly, listed or announced as changed, first has its enablement adjusted by
 * SettingDisabler against the current set of device statuses. Changes arrive from two sources:
 * device events filtered to this device's path, and handler events. Both flow through
 * InterceptOnSettingChanged into one SettingChanged event. The handler dictionary is filled once
 * in the constructor, the status set is replaced whenever statuses change, and Dispose detaches
 * every subscription.
 */
using LensControlService.CloudConnectivity.GraphQl;
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.Devices.Device.Certificates;
using LensControlService.Devices.Helpers;
using LensControlService.Devices.Settings;
using LensControlService.Events;
using LensControlService.ValnenexDeviceApi;
using LensControlService.Utilities;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace LensControlService.Devices
{
    internal sealed class SettingsProvider : ISettingsProvider
    {
        private readonly IDeviceOperations deviceOperations;
        private readonly IGraphQlQuery graphQlQuery;
        private readonly IDeviceEvents deviceEvents;
        private readonly IAttachedDevice device;
        private readonly ILogger<SettingsProvider> logger;
        /// <summary>
        /// Keyed by exact, case-sensitive setting name, so "ANC Mode", "ANC Mode Advanced" and "ANC
        /// Mode Bool" are three separate handlers.
        /// </summary>
        private readonly Dictionary<string, SettingConfigBase> settingConfigs = new Dictionary<string, SettingConfigBase>();
        private bool disposed;
        /// <summary>
        /// Read by SettingDisabler on every outgoing setting. It is swapped for a new set in
        /// UpdateStatusesForDisablingSettingsAsync rather than edited in place.
        /// </summary>
        private HashSet<SettingStatus> deviceStatuses = new HashSet<SettingStatus>();

        public event Action<Setting> SettingChanged;

        public SettingsProvider(
            ILoggerFactory loggerFactory,
            IAttachedDevice device,
            IDeviceOperations deviceOperations,
            IGraphQlQuery graphQlQuery,
            IDeviceEvents deviceEvents,
            ISubscription subscription,
            ICertificatesUtilities certificatesUtilities,
            IServiceProvider serviceProvider,
            DeviceType deviceType)
        {
            this.logger = loggerFactory.CreateLogger<SettingsProvider>();
            this.deviceOperations = deviceOperations;
            this.graphQlQuery = graphQlQuery;
            this.deviceEvents = deviceEvents;
            this.device = device;

            // Detached again in Dispose through UnsubscribeDeviceSettingChangedEvent, so that a
            // disposed provider no longer republishes device changes.
            this.deviceEvents.SettingChanged += OnDeviceSettingChanged;

            // Each handler's SettingChanged is wired to OnSettingChanged during registration, and
            // a repeated name makes Dictionary.Add throw, which fails construction. string.Join('
            // ', "ANC Mode", "Advanced") gives the key "ANC Mode Advanced".
            AddSettingConfigsToDictionary(
                new ManageAllSettingConfig("Manage All"),

                new FirmwareVersionSettingConfig("Firmware Version", deviceOperations),
                new MuteReminderTimeSettingConfig("Mute Reminder Time", deviceOperations),
                new ActiveCallAudioSettingConfig("Active Call Audio", deviceOperations),
                new AutoAnswerSettingConfig("Auto-Answer", deviceOperations),
                new AutoPauseMusicSettingConfig("Auto-Pause Music", deviceOperations),
                new CallsSettingConfig("Calls", deviceOperations),
                new MuteReminderSettingConfig("Mute Reminder"),
                new WearingSensorSettingConfig("Wearing Sensor"),
                new AnsweringCallSettingConfig("Answering Call", deviceOperations),
                new ConnectionSettingConfig("Connection", deviceOperations),
                new IncomingCallSettingConfig("Incoming Call", deviceOperations),
                new ActiveAudioToneSettingConfig("Active Audio Tone", deviceOperations),
                new HoldReminderSettingConfig("Hold Reminder", deviceOperations),
                new AnswerIgnoreSettingConfig("Answer/Ignore", deviceOperations),
                new DiagnosticsAudioTestSettingConfig("Audio Test"),
                new LanguageSelectionSettingConfig("Language Selection", deviceOperations, subscription),
                new QuickStartUrlSettingConfig("Quick Start URL"),
                new UserGuideUrlSettingConfig("User Guide URL"),
                new FactoryResetSettingConfig("Factory Reset", deviceOperations),
                new RestoreDefaultsSettingConfig("Restore Defaults", deviceOperations),
                new RebootSettingConfig("Reboot", deviceOperations),
                new RestartDeviceSettingConfig("Restart Device", deviceOperations),
                new InstallDeviceCertificateSettingConfig("Install Cert", deviceOperations, certificatesUtilities),
                new CreateDeviceCertificateSettingConfig("CreateCSR", deviceOperations, subscription),
                new ConfigFileSettingConfig("Config File", deviceOperations),
                new DeleteDeviceCertificateSettingConfig("CA Delete CA Type", deviceOperations),
                new ChangeDevicePasswordAdminSettingConfig("Change password", deviceOperations, subscription),
                new AutoLockCallButtonModeConfig("Auto-Lock Call Button Mode", deviceOperations),
                new BluetoothRemoteDeviceImageConfig("Bluetooth Remote Device Image", graphQlQuery),
                new CameraTrackingModeSettingConfig("Camera Tracking Mode", deviceOperations),
                new CameraMovementSettingConfig("Camera Movement", deviceOperations),
                new TrackingSpeedSettingConfig("Tracking Speed", deviceOperations),
                new FrameSizeSettingConfig("Frame Size", deviceOperations),
                new MaximumZoomSettingConfig("Maximum Zoom", deviceOperations),
                new WifiSettingConfig(loggerFactory, "WiFi", deviceOperations),
                new WlanEnableSettingConfig("WLAN Enable"),
                new WifiAvailableSSIDInfoSettingConfig(loggerFactory, serviceProvider, "WiFi Available SSID Info", deviceOperations),
                new NoiseExposureSettingConfig("Noise Exposure"),
                new HoursOnPhonePerDaySettingConfig("Hours on Phone Per Day", deviceOperations),
                new AncModeSettingConfig("ANC Mode", deviceOperations),
                new TransparencyModeSettingConfig("Transparency Mode", deviceOperations),
                new AncTransparencyStateSettingConfig("ANC Transparency State", deviceOperations),
                new AncModeAdvancedSettingConfig(string.Join(' ', "ANC Mode", "Advanced"), deviceOperations),
                new TransparencyModeAdvancedSettingConfig(string.Join(' ', "Transparency Mode", "Advanced"), deviceOperations),
                new AncModeBoolSettingConfig(string.Join(' ', "ANC Mode", "Bool"), deviceOperations),
                new TransparencyModeBoolSettingConfig(string.Join(' ', "Transparency Mode", "Bool"), deviceOperations),
                new CustomButtonSettingConfig("Custom Button", deviceOperations),
                new CustomButtonProviderSettingConfig("Custom Button Provider", deviceOperations),
                new CustomButtonBehaviorSettingConfig("Custom Button Behavior", deviceOperations),
                new EarCushionSettingConfig("Ear Cushion Type", deviceOperations),
                new CallStatusCheckInCallConfig(loggerFactory, "Call Status Check InCall", deviceOperations, device),
                new AALAcousticIncidentReportSettingConfig(loggerFactory, "AAL Acoustic Incident Report", subscription),
                new AntiStartleStandardSettingConfig("Anti Startle", deviceOperations),
                new AntiStartleEnhancedSettingConfig("Anti-Startle", deviceOperations),
                new AntiStartleCombinedSettingConfig("Anti Startle 2", deviceOperations),
                new BluetoothEnabledSettingConfig("Bluetooth Enable", deviceOperations),
                new CustomButtonMicrosoftTeamsRunningStateSettingConfig("Custom Button Microsoft Teams Running State", deviceOperations),
                new FavoritesSettingConfig("Favorites"),
                new InstaDockClearSettingConfig("InstaDock Clear", deviceOperations),
                new InstaDockEnableSettingConfig("InstaDock Enable", deviceOperations),
                new PolyPerimeterEnableSettingConfg("Valnenex Perimeter - Enable"));
        }

        /// <summary>
        /// Resolution order: the handler's GetAsync, then the device operations, then an exception.
        /// The cancellation token reaches only the device operations, not the handler.
        /// </summary>
        public async Task<Setting> GetSettingAsync(string deviceId, string settingName, CancellationToken cancellationToken)
        {
            settingConfigs.TryGetValue(settingName, out var settingConfig);

            // With no handler registered, a completed null task stands in, so the device fallback
            // below is taken.
            Setting setting = await (settingConfig?.GetAsync(deviceId, device) ?? Task.FromResult<Setting>(null));

            if (setting == null)
            {
                setting = await deviceOperations.GetSettingAsync(deviceId, settingName, cancellationToken);
            }

            // The library answers an unsupported setting with null; its callers catch this
            // exception for that case.
            if (setting == null)
            {
                throw new SettingNotSupportedException($"Setting \"{settingName}\" is not supported by the device");
            }

            // Applied even to handler-produced settings, so status-based disabling cannot be
            // bypassed by a handler.
            SettingDisabler.TryUpdateEnablementAndStatuses(setting, deviceStatuses);

            return setting;
        }

        public async Task<string> CheckFirmwareUpdateAsync(string deviceId, CancellationToken cancellationToken)
        {
            return await deviceOperations.CheckFirmwareUpdateAsync(deviceId, cancellationToken);
        }

        public async Task<bool> SendFirmwareUpdateRequestAsync(string deviceId, CancellationToken cancellationToken)
        {
            return await deviceOperations.SendFirmwareUpdateRequestAsync(deviceId, cancellationToken);
        }

        /// <summary>
        /// Steps run in this order: the device list is fetched, every handler edits it in place,
        /// SettingDisabler applies the statuses, and the tracking-mode visibility is updated. Only
        /// then is the list sorted by Name, so later steps see the handlers' additions.
        /// </summary>
        public async Task<List<Setting>> GetSettingsAsync(string deviceId, bool includeCurrentSettingValues, CancellationToken cancellationToken)
        {
            var settings = await deviceOperations.GetSettingsAsync(deviceId, includeCurrentSettingValues, cancellationToken);

            foreach (var settingConfig in settingConfigs.Values)
            {
                settingConfig.UpdateSettingList(deviceId, device, settings, includeCurrentSettingValues);
            }

            SettingDisabler.TryUpdateEnablementAndStatuses(settings, deviceStatuses);
            TrackingModeDependentSettingsVisibilityProcessor.TryUpdate(settings);

            return settings.OrderBy(x => x.Name).ToList();
        }

        /// <summary>
        /// Three tiers: the handler's SetAsync, then its Set if that returned null, then the device
        /// operations if the result is still null. A handler returning false still claims the
        /// request, so the device is not called.
        /// </summary>
        public async Task SetSettingAsync(DeviceSettingRequestData data, CancellationToken cancellationToken)
        {
            settingConfigs.TryGetValue(data.SettingName, out var settingConfig);

            bool? successful = null;

            if (settingConfig != null)
            {
                successful = await settingConfig.SetAsync(data, device, cancellationToken);
                if (successful == null)
                {
                    successful = settingConfig.Set(data, device);
                }
            }

            if (successful == null)
            {
                await deviceOperations.SetSettingAsync(data, cancellationToken);
            }
        }

        /// <summary>
        /// Shared entry point for handler events and filtered device events; every change passes
        /// the interception step before being raised.
        /// </summary>
        public void OnSettingChanged(Setting changedSetting)
        {
            Setting setting = InterceptOnSettingChanged(changedSetting);

            SettingChanged?.Invoke(setting);
        }

        /// <summary>
        /// Names without a handler are ignored, and the device is not told about the possible
        /// values.
        /// </summary>
        public async Task UpdatePossibleValuesAsync(string deviceId, string settingName, List<string> possibleValues, CancellationToken cancellationToken)
        {
            settingConfigs.TryGetValue(settingName, out var settingConfig);

            if (settingConfig != null)
            {
                await settingConfig.SetPossibleValuesAsync(possibleValues, device, cancellationToken);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // The flag makes a repeated Dispose a no-op, so handlers are never disposed twice.
            if (disposed)
            {
                return;
            }

            if (disposing)
            {
                UnsubscribeDeviceSettingChangedEvent();

                foreach (var settingsConfig in settingConfigs.Values)
                {
                    // Detached before disposal so that a handler raising SettingChanged while it
                    // shuts down does not reach this provider.
                    settingsConfig.SettingChanged -= OnSettingChanged;
                    settingsConfig.Dispose();
                }
            }

            disposed = true;
        }

        public async Task UpdateStatusesForDisablingSettingsAsync(HashSet<SettingStatus> statuses)
        {
            // The affected names are computed from the old and new statuses before the old set is
            // replaced, because the difference is lost once the set is swapped.
            IEnumerable<string> settingsToBeChanged = SettingDisabler.GetSettingsAffectedByTheStatusChange(deviceStatuses, statuses);

            List<SettingStatus> newSettingStatuses = new List<SettingStatus>();
            foreach (SettingStatus status in statuses)
            {
                newSettingStatuses.Add(status);
            }
            // The caller's set is copied into a new one, so later changes the caller makes to its
            // own set do not affect this provider.
            deviceStatuses = new HashSet<SettingStatus>(newSettingStatuses);

            // Re-reading after the swap makes each announced setting carry the enablement derived
            // from the new statuses.
            await NotifyAboutChangedSettingsAsync(settingsToBeChanged);
        }

        private void UnsubscribeDeviceSettingChangedEvent()
        {
            deviceEvents.SettingChanged -= OnDeviceSettingChanged;
        }

        private void OnDeviceSettingChanged(SettingChangeEventData data)
        {
            // The device-events source is shared, so changes whose Path is not this device's
            // primary connection bus id are dropped.
            if (data.Path != device.PrimaryConnectionBusDeviceId)
            {
                return;
            }
            
            OnSettingChanged(data.Setting);
        }

        private Setting InterceptOnSettingChanged(Setting changedSetting)
        {
            // A handler registered for the name may replace the setting; SettingDisabler then runs
            // on whatever comes back.
            if (settingConfigs.TryGetValue(changedSetting.Name, out var setting))
            {
                changedSetting = setting.OnSettingChanged(changedSetting, device);
            }

            SettingDisabler.TryUpdateEnablementAndStatuses(changedSetting, deviceStatuses);

            return changedSetting;
        }

        private void AddSettingConfigsToDictionary(params SettingConfigBase[] settingConfigs)
        {
            foreach (var settingConfig in settingConfigs)
            {
                AddOneSettingConfigToDictionary(settingConfig);
            }
        }

        private void AddOneSettingConfigToDictionary(SettingConfigBase settingConfig)
        {
            settingConfig.SettingChanged += OnSettingChanged;
            settingConfigs.Add(settingConfig.SettingName, settingConfig);
        }

        /// <summary>
        /// Reads the affected settings one after another through GetSettingAsync, so each gets the
        /// current statuses applied. A SettingNotSupportedException skips that name; any other
        /// exception stops the remaining notifications and reaches the caller.
        /// </summary>
        private async Task NotifyAboutChangedSettingsAsync(IEnumerable<string> affectedSettingNames)
        {
            foreach (string affectedSettingName in affectedSettingNames)
            {
                Setting setting;
                try
                {
                    setting = await GetSettingAsync(device.PrimaryConnectionBusDeviceId, affectedSettingName, CancellationToken.None);
                }
                catch (SettingNotSupportedException)
                {
                    // A device without the setting has nothing to announce.
                    continue;
                }

                SettingChanged?.Invoke(setting);
            }
        }
    }
}
