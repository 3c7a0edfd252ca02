using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using LensControlService.DeviceLibraries.JalreLix.Dll;
using LensControlService.DeviceLibraries.JalreLix.Dll.DataModel;
using LensControlService.DeviceLibraries.JalreLix.Dll.Notifications;
using LensControlService.DeviceLibraries.JalreLix.Settings;
using LensControlService.DeviceLibraries.JalreLix.Statistics;
using LensControlService.PolyDeviceApi;
using LensControlService.Utilities;
using LensControlService.Utilities.ConfigurationOptions;
using LensControlService.Utilities.DeviceStructures;
using LensControlService.Utilities.Logging;
using Microsoft.Extensions.Logging;
using System.ComponentModel.DataAnnotations;
using Microsoft.Extensions.Options;
using LensControlService.Interfaces.ClientContext;

namespace LensControlService.DeviceLibraries.JalreLix;

/// <summary>
/// Facilitates communication with USB or BT Headsets
/// </summary>
public sealed class JalreLixLibrary : IDeviceLibrary, IDeviceEnumeration, IDeviceOperations, IDeviceEvents, IDeviceSettingsMetadataProvider, IDisposable
{
    private const int InitialBufferSize = 4096;

    // device event types
    private const string DeviceAttachedNotification = "DEVICE_ATTACHED";
    private const string DeviceDetachedNotification = "DEVICE_DETACHED";
    private const string DeviceUpdatedNotification = "DEVICE_UPDATED";
    private const string DeviceSettingChangedNotification = "DEVICE_SETTING_CHANGED";
    private const string CallControlNotification = "CALL_CONTROL_EVENT";
    private const string SystemEventNotification = "DEVICE_SYSTEM_EVENT";
    private const string DeviceFirmwareUpdateNotification = "DEVICE_FIRMWARE_UPDATE";

    private const string SettingChangeNotificationDebouncerConfigKey = "JalreLixLibrarySettingChangeNotification";
    private const string FirmwareUpdateCheckRequestParam = "check_update";
    private const string FirmwareUpdateExecuteRequestParam = "execute_update";

    private static readonly string[] unsupportedSettingErrorMessages = ["Device cannot support this interface", "[NOT_SUPPORTED]"];

    private readonly ILogger<JalreLixLibrary> logger;
    private readonly IJalreLixDll dll;
    private readonly DeviceEnumerationMode deviceEnumerationMode;
    private BusDeviceNotificationCallback deviceNotificationCallback;
    private IntPtr context = IntPtr.Zero;
    private readonly ConcurrentQueue<string> notifications = new();
    private readonly EventWaitHandle notificationsAvailable = new(false, EventResetMode.AutoReset);
    private readonly ConcurrentDictionary<string, object> devicePathToSettingsLock = new();
    private readonly ConcurrentDictionary<string, int> responseMessagesHashCache = new();
    private readonly ConcurrentDictionary<int, (string DevicePath, int Vid, int Pid)> deviceHandleToPathVidPid = new();
    private readonly Dictionary<string, DeviceNotificationData> mapOfParentChildDeviceEvents = new();
    private int requestId = 1;
    private readonly ISettingsMetadataCache settingsMetadataCache;
    private readonly SettingVerifier settingVerifier;

    private readonly string[] supportedNotifications =
    [
        DeviceAttachedNotification, DeviceDetachedNotification, DeviceUpdatedNotification,
        DeviceSettingChangedNotification, CallControlNotification, SystemEventNotification, DeviceFirmwareUpdateNotification
    ];

    private readonly IReadOnlyList<DeviceType> deviceTypesRequiringSettingChangeVerification = new List<DeviceType>
    {
        DeviceType.CarbonTalon,
        DeviceType.BtTowerUsbProBase
    };

    private readonly string[] jalreLixLibrariesToExclude;
    private readonly ILibraryNotificationDebouncer<(string path, Setting setting)> settingChangeNotificationDebouncer;
    private readonly DeviceTimingStatistics deviceTimingStats;
    private readonly bool isRoom;
    public event Action<IEnumerable<DeviceNotificationData>>? Enumerated;
    public event Func<DeviceNotificationData, bool>? Attached;
    public event Func<DeviceNotificationData, bool>? Detached;
    public event Action<DeviceNotificationData>? Updated;
    public event Action<BusCallControlCommands, string>? CallControlEventReceived;
    public event Action<SettingChangeEventData>? SettingChanged;
    public event Action<DeviceSystemEventNotification>? SystemEvent;
    public event Action<BusFirmwareUpdateNotification>? DeviceManagedDFUStatusChanged;

    public JalreLixLibrary(
        ILogger<JalreLixLibrary> logger,
        IOptions<JalreLixOptions> busOptions,
        IClientContextProvider clientContextProvider,
        ILibraryNotificationDebouncerFactory notificationDebouncerFactory,
        ISettingsMetadataCache settingsMetadataCache,
        IJalreLixDll? dll = null)
    {
        this.logger = logger;
        this.dll = dll ?? new JalreLixDll();
        this.settingsMetadataCache = settingsMetadataCache;
        this.jalreLixLibrariesToExclude = busOptions.Value?.ExcludeLibraries ?? Array.Empty<string>();
        this.settingVerifier = new SettingVerifier(this.logger);
        this.settingChangeNotificationDebouncer = notificationDebouncerFactory
            .Create<(string path, Setting setting)>(SettingChangeNotificationDebouncerConfigKey);
        this.isRoom = clientContextProvider.IsRoom;
        this.deviceTimingStats = new DeviceTimingStatistics(logger);
    }

    public void Dispose()
    {
        using var perfLogger = new PerformanceLogger(logger, nameof(Dispose));

        // Log any remaining timing statistics before disposal
        try
        {
            this.deviceTimingStats.LogAllTimingStatistics();
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "Error logging device timing statistics during disposal");
        }

        settingsMetadataCache.Dispose();
        // Notifications that the native side delivers before cleanup finishes still reach
        // OnBusNotification, so the wait handle that it sets is disposed only after the cleanup.
        dll.poly_cleanup_context(context);
        notificationsAvailable.Dispose();
    }

    public void Initialize()
    {
        using var perfLogger = new PerformanceLogger(logger, "InitializeAsync");

        // The flags start with the Windows HID driver disabled. Room clients keep it disabled and
        // get no Bluetooth. Other clients re-enable the HID driver only on Windows, and always
        // enable Bluetooth.
        uint flags = 0
                    | (uint)JalreLixInitializeFlags.DISABLE_WINDOWS_HID_DRIVER;
        if (!isRoom)
        {
            if (OperatingSystem.IsWindows())
            {
                flags &= ~(uint)JalreLixInitializeFlags.DISABLE_WINDOWS_HID_DRIVER;
            }

            flags |= (uint)JalreLixInitializeFlags.ENABLE_BLUETOOTH;
        }

        // The excluded-library names are joined with '|' and NUL-terminated for the native call.
        // With no names configured, this sends only the terminator.
        var libraryList = EncodeLibraryListForBus();
        CheckErrorCode(dll.poly_initialize_context_ex2(ref context, flags, libraryList), "context initialization failed");
        CreateDeviceEventListener();
        // The listener is registered before enumeration so that attach and detach events raised
        // during or right after enumeration are queued and not lost.
        EnumerateDevices(deviceEnumerationMode);
    }

    public async Task ProcessNotificationsAsync(CancellationToken cancellationToken)
    {
        deviceTimingStats.ScheduleDeferredLogging(cancellationToken);

        await Task.Run(
            () =>
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    if (notifications.TryDequeue(out var notification))
                    {
                        ProcessBusNotification(notification);
                    }
                    else
                    {
                        // The wait handle is auto-reset. A Set that arrives while the queue is
                        // being drained is still observed, because the loop dequeues again before
                        // waiting. Waiting on the token handle as well lets cancellation end the
                        // loop without another notification.
                        WaitHandle.WaitAny(new WaitHandle[] { notificationsAvailable, cancellationToken.WaitHandle });
                    }
                }
            },
            CancellationToken.None);
    }

    public async Task<string> GetVersionAsync(CancellationToken cancellationToken)
    {
        using var perfLogger = new PerformanceLogger(logger, "GetVersion");

        var request = BuildBusRequest("LIST", string.Empty, "driver");
        var response = await SendBusRequestAndGetResponseAsync<BusRequest, BusGetVersionsResponse>(request, cancellationToken);

        // First() throws when the driver list reply is empty.
        return response.Reply.First().LibraryVersion;
    }

    public async Task<string> GetPropertyAsync(string path, DeviceProperty property, CancellationToken cancellationToken)
    {
        using var perfLogger = new PerformanceLogger(logger, "GetProperty for {Path} and {Property}", Microsoft.Extensions.Logging.LogLevel.Trace, path, property);

        return property switch
        {
            DeviceProperty.FirmwareVersion => await FindDeviceFirmwareVersionAsync(path, cancellationToken),
            DeviceProperty.FirmwareComponentsVersions => GetGenericSettingValueAsString(await GetGenericSettingAsync(path, "firmwareVersionsList", cancellationToken)),
            _ => GetGenericSettingValueAsString(await GetGenericSettingAsync(path, DevicePropertyToSettingName(property), cancellationToken)),
        };
    }

    public async Task<List<Setting>> GetSettingsAsync(string deviceId, bool includeCurrentSettingValues, CancellationToken cancellationToken)
    {
        using var perfLogger = new PerformanceLogger(logger, "GetSettingsAsync for {DeviceId}", Microsoft.Extensions.Logging.LogLevel.Trace, deviceId);

        try
        {
            return await settingsMetadataCache.GetSettingsMetadataByDeviceIdAsync(
                deviceId,
                includeCurrentSettingValues,
                this,
                cancellationToken);
        }
        catch (OperationCanceledException)
        {
            throw; // Re-throw cancellation to preserve cancellation semantics
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("Could not read settings", ex);
        }
    }

    public async Task<List<Setting>?> LoadSettingsFromDeviceAsync(string deviceId, bool includeValues, CancellationToken cancellationToken)
    {
        var request = BuildBusListSettingRequest(deviceId, includeValues);
        var response = await SendBusRequestAndGetResponseAsync<BusRequest, BusListSettingsResponse>(request, cancellationToken);
        return response.Reply.Settings;
    }

    public async Task<List<GenericSetting>> GetGenericSettingsAsync(string deviceId, CancellationToken cancellationToken)
    {
        using var perfLogger = new PerformanceLogger(logger, "GetGenericSettings for {DeviceId}", Microsoft.Extensions.Logging.LogLevel.Trace, deviceId);

        try
        {
            var request = BuildBusListGenericSettingRequest(deviceId);
            var response =
                await SendBusRequestAndGetResponseAsync<BusRequest, BusListGenericSettingsResponse>(request, cancellationToken, false, nameof(GetGenericSettingsAsync));

            return response.Reply.GenericSettings;
        }
        catch (Exception ex)
        {
            // Only the message text is kept and the inner exception is dropped. That includes
            // cancellation, which surfaces here as InvalidOperationException.
            throw new InvalidOperationException("Could not read generic settings, " + ex.Message);
        }
    }

    public async Task<string?> CheckFirmwareUpdateAsync(string deviceId, CancellationToken cancellationToken)
    {
        using var perfLogger = new PerformanceLogger(logger, "CheckFirmwareUpdateAsync for {DeviceId}", Microsoft.Extensions.Logging.LogLevel.Trace, deviceId);

        try
        {
            var request = BuildBusCheckFirmwareUpdateRequest(deviceId);

            var response = await SendBusRequestAndGetResponseAsync<BusGetSettingRequest, BusGetSettingResponse>(request, cancellationToken);

            if (response is { Successful: true, Reply: not null })
            {
                return response.Reply?.Value?.ToString() ?? string.Empty;
            }

            return string.Empty;
        }
        catch (OperationCanceledException)
        {
            throw; // Re-throw cancellation to preserve cancellation semantics
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("Could not read firmware update, " + ex.Message, ex);
        }
    }

    public async Task<bool> SendFirmwareUpdateRequestAsync(string deviceId, CancellationToken cancellationToken)
    {
        using var perfLogger = new PerformanceLogger(logger, "SendFWUpdateRequestAsync for {DeviceId}", Microsoft.Extensions.Logging.LogLevel.Trace, deviceId);

        try
        {
            logger.LogInformation("Sending firmware update request for device {DeviceId}", deviceId);

            var request = BuildBusExecuteFirmwareUpdateRequest(deviceId);

            var response =
                await SendBusRequestAndGetResponseAsync<BusGetSettingRequest, BusResponse>(request, cancellationToken);
            return response?.Successful ?? false;
        }
        catch (OperationCanceledException)
        {
            throw; // Re-throw cancellation to preserve cancellation semantics
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("Could not read firmware update, " + ex.Message, ex);
        }
    }

    public async Task<GenericSetting> GetGenericSettingAsync(string deviceId, string settingName, CancellationToken cancellationToken)
    {
        using var perfLogger = new PerformanceLogger(logger, "GetGenericSetting for {DeviceId} and {SettingName}", Microsoft.Extensions.Logging.LogLevel.Trace, deviceId, settingName);

        try
        {
            var genericSettings = await GetGenericSettingsAsync(deviceId, cancellationToken);
            // Matching is case-insensitive. A missing setting, or any failure, including
            // cancellation, produces an empty GenericSetting and not an exception.
            return genericSettings.FirstOrDefault(s => s.Name.Equals(settingName, StringComparison.OrdinalIgnoreCase)) ?? new();
        }
        catch
        {
            return new();
        }
    }

    public async Task SetSettingAsync(DeviceSettingRequestData settingRequestData, CancellationToken cancellationToken)
    {
        using var perfLogger = new PerformanceLogger(logger, "SetSettingAsync for {DeviceId} and {SettingName}", Microsoft.Extensions.Logging.LogLevel.Trace, settingRequestData.Path, settingRequestData.SettingName);

        // perfLogger above already dereferences settingRequestData, so a null argument throws
        // NullReferenceException before this check can run.
        if (settingRequestData is null || string.IsNullOrWhiteSpace(settingRequestData.Path) || string.IsNullOrWhiteSpace(settingRequestData.SettingName))
        {
            throw new ArgumentException("Device setting data, Path, and SettingName cannot be null or empty.", nameof(settingRequestData));
        }

        try
        {
            var request = BuildBusSetSettingRequest(settingRequestData);
            var response = await SendBusRequestAndGetResponseAsync<BusSetSettingRequest, BusResponse>(request, cancellationToken);
            CheckResponseForErrors(response);

            // The setting is read back and verified only for the device types in
            // deviceTypesRequiringSettingChangeVerification. For all other types, a successful bus
            // response ends the call with no SettingChanged event here.
            if (!deviceTypesRequiringSettingChangeVerification.Contains(settingRequestData.DeviceType))
            {
                return;
            }

            if (settingRequestData.SkipVerification)
            {
                logger.LogTrace("Setting {SettingName} for device {DeviceId} was set, but verification was skipped.", settingRequestData.SettingName, settingRequestData.Path);
                return;
            }

            var resultSetting = await settingVerifier.VerifySettingHasBeenSetAsync(
                ct => GetSettingAsync(settingRequestData.Path, settingRequestData.SettingName, ct),
                settingRequestData,
                cancellationToken);

            if (resultSetting is null)
            {
                logger.LogTrace("Setting {SettingName} could not be verified because its value could not be retrieved.", settingRequestData.SettingName);
                return;
            }

            DebounceAndTriggerSettingChangedEvent(settingRequestData.Path, resultSetting);
        }
        catch (Exception ex)
        {
            Setting? current = null;
            try
            {
                current = await GetSettingAsync(settingRequestData.Path, settingRequestData.SettingName, cancellationToken);
            }
            catch
            {
                // A read that fails too (a cancelled write, a detached device) leaves no current
                // value, and the write's own error is thrown below.
            }

            // An unsupported setting reads as null; there is no current value to report then.
            if (current is not null)
            {
                TriggerSettingChangedEvent(settingRequestData.Path, current);
            }

            throw new InvalidOperationException($"Could not set setting {settingRequestData.SettingName}, exception: " + ex.Message, ex);
        }
    }

    public async Task SendCallControlRequestGetPrimaryDeviceAsync(CancellationToken cancellationToken)
    {
        try
        {
            var request = new BusRequest()
            {
                Method = "POST",
                RequestId = Interlocked.Increment(ref requestId),
                ResourceId = "/extension/legacyhost/callcontrol/GetPrimaryDevice"
            };

            await SendBusRequestAndGetResponseAsync<BusRequest, BusResponse>(request, cancellationToken);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("Could not send call control message", ex);
        }
    }

    public async Task SendCallControlRequestSetPrimaryDeviceAsync(string path, CancellationToken cancellationToken)
    {
        try
        {
            var request = new BusCallControlSetPrimaryDevice()
            {
                Method = "POST",
                RequestId = Interlocked.Increment(ref requestId),
                ResourceId = "/extension/legacyhost/callcontrol/SetPrimaryDevice",
                Payload = new BusSetPrimaryDevice() { DeviceId = path }
            };

            await SendBusRequestAndGetResponseAsync<BusCallControlSetPrimaryDevice, BusResponse>(request, cancellationToken);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("Could not send call control message", ex);
        }
    }

    public async Task SendAERSEventSettingAsync(BusAERSEventSetting busAERSEventSetting, CancellationToken cancellationToken)
    {
        try
        {
            var request = new BusCallControlAERSEventSetting()
            {
                Method = "POST",
                RequestId = Interlocked.Increment(ref requestId),
                ResourceId = "/extension/legacyhost/callcontrol/SetAERSSettings",
                AERSSetting = busAERSEventSetting
            };

            await SendBusRequestAndGetResponseAsync<BusCallControlAERSEventSetting, BusResponse>(request, cancellationToken);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("Could not send call control message", ex);
        }
    }

    private void TriggerSettingChangedEvent(string path, Setting setting)
    {
        SettingChanged?.Invoke(new SettingChangeEventData()
        {
            Path = path,
            Setting = setting
        });
    }
    
    /// <summary>
    /// Both set-verification results and device-reported changes pass through the debouncer keyed
    /// by (path, setting). The debouncer decides whether a repeat of the same pair raises
    /// SettingChanged.
    /// </summary>
    private void DebounceAndTriggerSettingChangedEvent(string path, Setting setting)
    {
        var notificationKey = (path, setting);
        if (!settingChangeNotificationDebouncer.ShouldBeProcessed(notificationKey))
        {
            return;
        }
        
        TriggerSettingChangedEvent(path, setting);
    }

    public async Task<Setting?> GetSettingAsync(string deviceId, string settingName, CancellationToken cancellationToken)
    {
        using var perfLogger = new PerformanceLogger(logger, nameof(GetSettingAsync), Microsoft.Extensions.Logging.LogLevel.Trace, deviceId, settingName);
        
        var request = BuildBusGetSettingRequest(deviceId, settingName);
        try
        {
            var response = await SendBusRequestAndGetResponseAsync<BusGetSettingRequest, BusGetSettingResponse>(request, cancellationToken);
            return response?.Reply;
        }
        catch (InvalidOperationException ex) when (IndicatesSettingIsUnsupportedOnDevice(ex))
        {
            const string settingUnsupportedMessage = "Device setting is unsupported! device ID: {@deviceId}, setting name: {@settingName}, error: {@exceptionMessage}";
            logger.LogDebug(settingUnsupportedMessage, deviceId, settingName, ex.Message);
            return null;
        }

        static bool IndicatesSettingIsUnsupportedOnDevice(InvalidOperationException ex)
        {
            return unsupportedSettingErrorMessages.Any(msg =>
                ex.Message.Contains(msg, StringComparison.OrdinalIgnoreCase));
        }
    }

    public void Reboot(string path)
    {
        using var perfLogger = new PerformanceLogger(logger, "Reboot for {Path}", Microsoft.Extensions.Logging.LogLevel.Trace, path);

        var request = BuildBusRequest("POST", path, "/device/control/restart");
        SendBusRequestAndGetResponse<BusRequest, BusResponse>(request);
    }

    public void Reset(string path)
    {
        using var perfLogger = new PerformanceLogger(logger, "Reset for {Path}", Microsoft.Extensions.Logging.LogLevel.Trace, path);

        var request = BuildBusRequest("POST", path, "/device/control/reset");
        SendBusRequestAndGetResponse<BusRequest, BusResponse>(request);
    }

    public void SetLoggingConfiguration(string logFilePath, int logLevel)
    {
        var targetLogLevel = logLevel;
        CheckErrorCode(dll.set_logging_level(ref targetLogLevel), "set log level failed");

        // The capacity of 512 matches the buffer used by GetLoggingConfiguration. A path longer
        // than that still grows the StringBuilder, because capacity is only an initial size.
        var sb = new StringBuilder(logFilePath, 512);
        CheckErrorCode(dll.set_log_output_path(sb), "set log path failed");
    }

    public Log GetLoggingConfiguration()
    {
        using var perfLogger = new PerformanceLogger(logger, nameof(GetLoggingConfiguration));

        var configuredLogLevel = 0;
        // The native call writes the path into this preallocated buffer, so the path is limited to
        // 512 characters.
        var configuredPath = new StringBuilder(512);

        CheckErrorCode(dll.get_logging_level(ref configuredLogLevel), "get log level failed");
        CheckErrorCode(dll.get_log_output_path(configuredPath), "get log path failed");

        return new Log { LogLevel = configuredLogLevel, Path = configuredPath.ToString() };
    }

    public void PrepareForDfu(string path)
    {
        using var perfLogger = new PerformanceLogger(logger, "PrepareForDfu for {Path}", Microsoft.Extensions.Logging.LogLevel.Trace, path);

        try
        {
            var request = BuildBusRequest("POST", path, "/device/control/prepareForDfu");
            SendBusRequestAndGetResponse<BusRequest, BusResponse>(request);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("Could not prepare device for DFU, " + ex.Message);
        }
    }

    public void ReleaseFromDfu(string path)
    {
        using var perfLogger = new PerformanceLogger(logger, "ReleaseFromDfu for {Path}", Microsoft.Extensions.Logging.LogLevel.Trace, path);

        try
        {
            var request = BuildBusRequest("POST", path, "/device/control/releaseFromDfu");
            SendBusRequestAndGetResponse<BusRequest, BusResponse>(request);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("Could not release device from DFU, " + ex.Message);
        }
    }

    private void EnumerateDevices(DeviceEnumerationMode enumerationMode)
    {
        using var perfLogger = new PerformanceLogger(logger, "EnumerateDevicesAsync", Microsoft.Extensions.Logging.LogLevel.Trace);

        var dataBuffer = new byte[InitialBufferSize];
        var actualBufferSize = 0u;

        var attempts = 10;
        JalreLixDllResult result;
        // The bus reports the size it needs through actualBufferSize when the buffer is too small.
        // The buffer is then reallocated to exactly that size and the call is retried, at most 10
        // times, because the device list can grow between calls. If the last attempt is still too
        // small, CheckErrorCode throws.
        do
        {
            result = dll.jalrelix_get_devices(dataBuffer, (uint)dataBuffer.Length, ref actualBufferSize, (int)enumerationMode);
            if (result == JalreLixDllResult.BufferTooSmall)
            {
                dataBuffer = new byte[(int)actualBufferSize];
                actualBufferSize = 0;
                attempts--;
            }
        } while (result == JalreLixDllResult.BufferTooSmall && attempts > 0);

        CheckErrorCode(result, "could not enumerate devices");

        // The buffer can be larger than the payload and is zero-filled, so trailing NULs are
        // trimmed before parsing. An all-zero buffer becomes an empty string, and enumeration then
        // ends with no Enumerated event.
        var serializedList = Encoding.UTF8.GetString(dataBuffer).TrimEnd('\0');

        logger.LogTrace("Device enumeration data: {0:l}", Logger.RemoveFormatting(serializedList));
        BusDeviceList? deviceList = null;

        if (serializedList.Length > 0)
        {
            deviceList = JsonSerializer.Deserialize<BusDeviceList?>(serializedList, DefaultJsonOptions.Deserialize);
        }

        if (deviceList == null)
        {
            deviceTimingStats.TrackNotification("ENUMERATION_COMPLETED", string.Empty);
            return;
        }

        var notificationList = deviceList.List.Select(device =>
        {
            var deviceHandle = device.DeviceHandle;
            var data = device.Data;
            var path = device.DeviceId;

            var vid = Int.FromHexString(data.DeviceVendorId) ?? 0;
            var pid = Int.FromHexString(data.DeviceProductId) ?? 0;
            var headsetPid = Int.FromHexString(data.AdditionalHeadsetState.HeadsetPid) ?? 0;

            deviceHandleToPathVidPid[deviceHandle] = (path, vid, pid);
            // Each enumerated path gets a fresh lock object, replacing any existing one.
            // SendBusRequestAndGetResponseAsync needs this entry before it can send exclusive
            // requests to the device.
            devicePathToSettingsLock[path] = new object();

            var notificationData = new DeviceNotificationData()
            {
                BusDeviceId = path,
                ParentBusDeviceId = device.ParentDeviceId,
                Connection = data.Enumerator,
                Name = data.DeviceName ?? string.Empty,
                Vid = vid,
                Pid = pid,
                HeadsetPid = headsetPid,
                State = data.DeviceState,
                MultiComponentState = data.MultiComponentState is not null ? new MultiComponentState{LeftEarbud = data.MultiComponentState.LeftEarbud, RightEarbud = data.MultiComponentState.RightEarbud} : null,
                Enumerator = data.Enumerator,
                DfuProtocol = data.DfuProtocol,
                Library = data.DeviceLib ?? string.Empty,
                Interface = data.Interface ?? string.Empty,
                HandledBy = device.HandledBy ?? string.Empty,
                SerialNumber = data.SerialNumber ?? string.Empty,
                Address = data.DeviceAddress ?? string.Empty,
                DeviceType = data.DeviceType,
                IsAbleToBePrimaryForCallControl = data.IsAbleToBePrimaryForCallControl,
                IsLanguageChangeForbidden = data.AdditionalHeadsetState.IsLanguageChangeForbidden,
                HasChargeCase = data.HasChargeCase,
                DeviceEncryption = data.DeviceEncryption,
                RecoveryArchivePath = data.RecoveryArchivePath ?? string.Empty
            };
            
            deviceTimingStats.TrackNotification("DEVICE_ENUMERATED", notificationData.BusDeviceId);
            return notificationData;
        }).ToList();

        foreach (var notificationData in notificationList)
        {
            deviceTimingStats.TrackDeviceState(
                notificationData.BusDeviceId, 
                notificationData.Name, 
                notificationData.State);
        }

        Enumerated?.Invoke(notificationList);

        // DEVICE_ENUMERATED is tracked a second time after handlers run. The first call, inside
        // the Select, is made while the list is being built.
        foreach (var notificaitonData in notificationList)
        {
            deviceTimingStats.TrackNotification("DEVICE_ENUMERATED", notificaitonData.BusDeviceId);
        }
    }

    /// <summary>
    /// This runs on the native callback thread. It only enqueues and signals, so the bus thread is
    /// never blocked by parsing or event handlers. Processing happens on the loop in
    /// ProcessNotificationsAsync.
    /// </summary>
    private void OnBusNotification(string data)
    {
        notifications.Enqueue(data);
        notificationsAvailable.Set();
    }

    private void ProcessBusNotification(string data)
    {
        using var perfLogger = new PerformanceLogger(logger, nameof(ProcessBusNotification), Microsoft.Extensions.Logging.LogLevel.Trace);

        var deviceId = string.Empty;

        var notificationType = "unknown";
        try
        {
            // Here we do a quick lookahead to the event type and device ID though we parse the entire notification twice
            try
            {
                using var json = JsonDocument.Parse(data);
                if (json.RootElement.TryGetProperty("event", out var eventElement))
                {
                    notificationType = eventElement.GetString() ?? "unknown";
                }
                if (json.RootElement.TryGetProperty("device_id", out var deviceIdElement))
                {
                    deviceId = deviceIdElement.GetString() ?? "unknown";
                }
            }
            catch
            {
                // Ignore the notification type if parsing fails
            }
            
            deviceTimingStats.TrackNotification(notificationType, deviceId);

            var baseNotification = JsonSerializer.Deserialize<BusNotification>(data, DefaultJsonOptions.Deserialize)
                                   ?? throw new Exception("Base notification could not be parsed");

            // From here on, the device id comes from the full parse and overwrites the lookahead
            // value, which is what the error log in the catch uses.
            deviceId = baseNotification.DeviceId;
            if (!supportedNotifications.Contains(baseNotification.Event))
            {
                LogNotificationError(deviceId, $"Received unsupported {baseNotification.Event} notification", "Unsupported", data);
                return;
            }

            if (baseNotification.Event == DeviceSettingChangedNotification)
            {
                var settingChangeNotification = JsonSerializer.Deserialize<BusSettingChangeNotification>(data, DefaultJsonOptions.Deserialize)
                                                ?? throw new Exception("Setting change notification could not be parsed");

                // A notification whose payload is missing or equal to a default instance is
                // treated as malformed and reaches the error log below instead of raising an
                // event.
                if (settingChangeNotification.Notification == null! || settingChangeNotification.Notification == new Notification())
                {
                    throw new Exception("Setting change notification contains no notification data");
                }
                
                ProcessSettingChangeNotification(settingChangeNotification);
            }
            else if (baseNotification.Event == CallControlNotification)
            {
                var callControlNotification = JsonSerializer.Deserialize<BusCallControlNotification>(data, DefaultJsonOptions.Deserialize)
                                              ?? throw new Exception("CallControl  notification could not be parsed");

                if (callControlNotification != null!)
                {
                    ProcessCallControlNotification(callControlNotification);
                }
            }
            else if (baseNotification.Event == SystemEventNotification)
            {
                var deviceStatusChangeNotification = JsonSerializer.Deserialize<DeviceSystemEventNotification>(data, DefaultJsonOptions.Deserialize)
                                                     ?? throw new Exception("System event notification could not be parsed");

                logger.LogTrace("[{DeviceId:l}] Device system event data: {Data:l}", deviceStatusChangeNotification.DeviceId, Logger.RemoveFormatting(data));
                ProcessDeviceSystemEvent(deviceStatusChangeNotification);
            }
            else if (baseNotification.Event == DeviceFirmwareUpdateNotification)
            {
                logger.LogTrace("[{DeviceId:l}] Device firmware update notification received", deviceId);
                var deviceFirmwareUpdateNotification = JsonSerializer.Deserialize<BusFirmwareUpdateNotification>(data, DefaultJsonOptions.Deserialize)
                                                       ?? throw new Exception("Firmware update notification could not be parsed");
                ProcessFirmwareUpdateNotification(deviceFirmwareUpdateNotification);
            }
            else // attached, detached, or updated
            {
                var deviceNotification = JsonSerializer.Deserialize<BusDeviceNotification>(data, DefaultJsonOptions.Deserialize)
                                         ?? throw new Exception("Device notification could not be parsed");

                // Attached, detached and updated notifications need a device data block that
                // differs from a default instance. Otherwise the later field mapping would run on
                // empty data.
                if (deviceNotification.Data == null! || deviceNotification.Data == new BusDeviceData())
                {
                    throw new Exception("Device notification contains incorrect device data");
                }

                logger.LogTrace("[{DeviceId:l}] Device notification data: {Data:l}", deviceNotification.DeviceId, Logger.RemoveFormatting(data));
                ProcessDeviceNotification(deviceNotification);
            }
        }
        catch (Exception ex)
        {
            LogNotificationError(deviceId, "Error while processing notification", "Incorrect", data, ex);
        }
    }

    private void LogNotificationError(string deviceId, string message, string type, string data, Exception? ex = null)
    {
        // A blank device id switches to message templates without the "[DeviceId]" prefix. The raw
        // payload is written only at Debug level, and "EMPTY" is written when it is blank after
        // formatting is removed.
        var unknownDevice = string.IsNullOrWhiteSpace(deviceId);
        if (ex is not null && logger.IsEnabled(Microsoft.Extensions.Logging.LogLevel.Error))
        {
            if (unknownDevice)
            {
                logger.LogError(ex, message);
            }
            else
            {
                logger.LogError(ex, "[{DeviceId:l}] {Message:l}", deviceId, message);
            }
        }
        else if (logger.IsEnabled(Microsoft.Extensions.Logging.LogLevel.Warning))
        {
            if (unknownDevice)
            {
                logger.LogWarning(message);
            }
            else
            {
                logger.LogWarning("[{DeviceId:l}] {Message:l}", deviceId, message);
            }
        }

        if (!logger.IsEnabled(Microsoft.Extensions.Logging.LogLevel.Debug))
        {
            return;
        }

        data = Logger.RemoveFormatting(data);
        if (string.IsNullOrEmpty(data))
        {
            data = "EMPTY";
        }

        if (unknownDevice)
        {
            logger.LogDebug("{Type:l} notification for unknown device: {Data:l}", type, data);
        }
        else
        {
            logger.LogDebug("[{DeviceId:l}] {Type:l} notification: {Data:l}", deviceId, type, data);
        }
    }

    private void ProcessDeviceNotification(BusDeviceNotification deviceNotification)
    {
        using var perfLogger = new PerformanceLogger(logger, nameof(ProcessDeviceNotification), Microsoft.Extensions.Logging.LogLevel.Trace, deviceNotification.DeviceId, deviceNotification.Event);

        var path = deviceNotification.DeviceId;
        var busDeviceData = deviceNotification.Data;
        var name = string.IsNullOrWhiteSpace(busDeviceData.DeviceName) ? string.Empty : busDeviceData.DeviceName;
        var vid = Int.FromHexString(busDeviceData.DeviceVendorId) ?? 0;
        var pid = Int.FromHexString(busDeviceData.DeviceProductId) ?? 0;

        // ignore Apple iPhones, iPads, etc.
        if (AppleDevices.IsAppleDevice(vid))
        {
            logger.LogDebug("Recognized apple device with system name: {SystemName}, Pid: {Pid} and Vid: {Vid}, ignoring", name, pid, vid);
            return;
        }

        var headsetPid = Int.FromHexString(busDeviceData.AdditionalHeadsetState.HeadsetPid) ?? 0;
        // Detach removes the handle mapping. Attach and update overwrite it, so GetDeviceHandle
        // always resolves a handle to the latest path.
        if (deviceNotification.Event == DeviceDetachedNotification)
        {
            deviceHandleToPathVidPid.Remove(deviceNotification.DeviceHandle, out var _);
        }
        else
        {
            deviceHandleToPathVidPid[deviceNotification.DeviceHandle] = (path, vid, pid);
        }

        var deviceData = new DeviceNotificationData()
        {
            BusDeviceId = path,
            ParentBusDeviceId = deviceNotification.ParentDeviceId,
            Connection = busDeviceData.Enumerator,
            Name = busDeviceData.DeviceName ?? string.Empty,
            Vid = vid,
            Pid = pid,
            HeadsetPid = headsetPid,
            State = busDeviceData.DeviceState,
            Enumerator = busDeviceData.Enumerator,
            Library = busDeviceData.DeviceLib ?? string.Empty,
            Interface = busDeviceData.Interface ?? string.Empty,
            HandledBy = deviceNotification.HandledBy ?? string.Empty,
            DfuProtocol = busDeviceData.DfuProtocol,
            SerialNumber = busDeviceData.SerialNumber ?? string.Empty,
            Address = busDeviceData.DeviceAddress ?? string.Empty,
            DeviceType = busDeviceData.DeviceType,
            IsAbleToBePrimaryForCallControl = busDeviceData.IsAbleToBePrimaryForCallControl,
            IsLanguageChangeForbidden = busDeviceData.AdditionalHeadsetState.IsLanguageChangeForbidden,
            HasChargeCase = busDeviceData.HasChargeCase,
            RecoveryArchivePath = busDeviceData.RecoveryArchivePath ?? string.Empty,
            MultiComponentState = busDeviceData.MultiComponentState is not null ? new MultiComponentState{LeftEarbud = busDeviceData.MultiComponentState.LeftEarbud, RightEarbud = busDeviceData.MultiComponentState.RightEarbud} : null,
            DeviceEncryption = busDeviceData.DeviceEncryption
        };

        // This runs before the event switch, so even a detach notification is added to the parent
        // map, and OnDeviceDetached then removes it. A repeated attach or update for the same path
        // fails Add, which only logs, so the first stored data is kept.
        StoreParentInfo(deviceData);

        switch (deviceNotification.Event)
        {
            case DeviceAttachedNotification:
                OnDeviceAttachedOrUpdated(deviceData);
                // Local bookkeeping runs before subscribers are invoked, so handlers already see
                // the lock entry and parent fields, or see the cache cleared on detach. The bool
                // results of Attached and Detached are ignored.
                Attached?.Invoke(deviceData);
                break;

            case DeviceDetachedNotification:
                OnDeviceDetached(deviceData);
                Detached?.Invoke(deviceData);
                break;

            case DeviceUpdatedNotification:
                OnDeviceAttachedOrUpdated(deviceData);
                Updated?.Invoke(deviceData);
                break;
        }
        
        // Track device timing statistics
        deviceTimingStats.TrackDeviceState(
            deviceData.BusDeviceId, 
            deviceData.Name, 
            deviceData.State);
    }

    private void ProcessCallControlNotification(BusCallControlNotification callControlNotification)
    {
        CallControlEventReceived?.Invoke(callControlNotification.Method, callControlNotification.Notification);
    }

    private void ProcessSettingChangeNotification(BusSettingChangeNotification settingChangeNotification)
    {
        using var perfLogger = new PerformanceLogger(logger, "ProcessSettingChangeNotification for {DeviceId}", Microsoft.Extensions.Logging.LogLevel.Trace, settingChangeNotification.DeviceId);

        var path = settingChangeNotification.DeviceId;
        ValidateReceivedSettingValue(settingChangeNotification.Notification.Setting);
        DebounceAndTriggerSettingChangedEvent(path, settingChangeNotification.Notification.Setting);
    }

    private void ProcessFirmwareUpdateNotification(BusFirmwareUpdateNotification firmwareUpdateNotification)
    {
        using var perfLogger = new PerformanceLogger(logger, "ProcessFirmwareUpdateNotification for {DeviceId}", Microsoft.Extensions.Logging.LogLevel.Trace, firmwareUpdateNotification.DeviceId);
        DeviceManagedDFUStatusChanged?.Invoke(firmwareUpdateNotification);
    }

    private void ProcessDeviceSystemEvent(DeviceSystemEventNotification deviceStatusChangeEvent)
    {
        if (deviceStatusChangeEvent?.Notification?.Event?.EventData == null)
        {
            throw new Exception($"System event notification of type: {deviceStatusChangeEvent?.Notification?.Type} contains no event data");
        }
        SystemEvent?.Invoke(deviceStatusChangeEvent);
    }

    private void OnDeviceAttachedOrUpdated(DeviceNotificationData data)
    {
        if (!devicePathToSettingsLock.ContainsKey(data.BusDeviceId))
        {
            devicePathToSettingsLock[data.BusDeviceId] = new();
        }

        // The parent VID, PID, serial and connection are copied only if the parent's notification
        // was already stored. A child that arrives before its parent keeps empty parent fields.
        if (!string.IsNullOrEmpty(data.ParentBusDeviceId) && mapOfParentChildDeviceEvents.ContainsKey(data.ParentBusDeviceId))
        {
            var parent = mapOfParentChildDeviceEvents[data.ParentBusDeviceId];
            data.ParentVid = parent.Vid;
            data.ParentPid = parent.Pid;
            data.ParentSerialNumber = parent.SerialNumber;
            data.ParentConnection = parent.Connection;
        }
    }

    private void OnDeviceDetached(DeviceNotificationData data)
    {
        // Removing the lock makes later exclusive requests to this path throw in
        // SendBusRequestAndGetResponseAsync until the device is attached or enumerated again.
        devicePathToSettingsLock.Remove(data.BusDeviceId, out _);
        mapOfParentChildDeviceEvents.Remove(data.BusDeviceId);
        settingsMetadataCache.ClearCache(data.BusDeviceId);
    }

    private void StoreParentInfo(DeviceNotificationData data)
    {
        try
        {
            mapOfParentChildDeviceEvents.Add(data.BusDeviceId, data);
        }
        catch (ArgumentException)
        {
            logger.LogError("Key already exists in mapOfDeviceEvents Dictionary");
        }
    }

    private void CreateDeviceEventListener()
    {
        using var perfLogger = new PerformanceLogger(logger, nameof(CreateDeviceEventListener));

        // The delegate is kept in a field so the garbage collector cannot collect it while native
        // code still holds the callback pointer. A delegate held only in a local would be
        // collectable after this method returns.
        deviceNotificationCallback = OnBusNotification;
        CheckErrorCode(dll.jalrelix_register_notification_callback(deviceNotificationCallback), "failed to register device event callback");
    }

    /// <summary>
    /// Version sources are tried in order: the "Firmware Version" generic setting, the "Set ID"
    /// setting, "Device Info Version SW", then the setId field in the firmwareVersionsList JSON.
    /// The first non-blank value wins, and if none is found the result is empty.
    /// </summary>
    private async Task<string> FindDeviceFirmwareVersionAsync(string path, CancellationToken cancellationToken)
    {
        var genericSetting = await GetGenericSettingAsync(path, "Firmware Version", cancellationToken);
        var value = genericSetting?.Value?.ToString();
        if (!string.IsNullOrWhiteSpace(value))
        {
            return value;
        }

        var setIdValue = string.Empty;
        try
        {
            var firmwareVersionSetting = await GetSettingAsync(path, "Set ID", cancellationToken);
            setIdValue = firmwareVersionSetting?.Value?.ToString();
        }
        catch
        {
        }

        if (!string.IsNullOrWhiteSpace(setIdValue))
        {
            return setIdValue;
        }

        var deviceInfoVersionSwValue = string.Empty;
        try
        {
            var deviceInfoMajorSetting = await GetSettingAsync(path, "Device Info Version SW", cancellationToken);
            deviceInfoVersionSwValue = deviceInfoMajorSetting?.Value?.ToString();
        }
        catch
        {
        }

        if (!string.IsNullOrWhiteSpace(deviceInfoVersionSwValue))
        {
            return deviceInfoVersionSwValue;
        }

        var firmwareVersionsListValue = (await GetGenericSettingAsync(path, "firmwareVersionsList", cancellationToken)).Value?.ToString();

        var version = string.Empty;
        if (!string.IsNullOrEmpty(firmwareVersionsListValue))
        {
            // A firmwareVersionsList value that is not valid JSON makes Parse throw, and the
            // exception propagates to GetPropertyAsync's caller. A setId that is not a string
            // makes GetString throw as well.
            using var json = System.Text.Json.JsonDocument.Parse(firmwareVersionsListValue);
            if (json.RootElement.TryGetProperty("setId", out var setIdElement))
            {
                version = setIdElement.GetString();
            }
        }

        return version ?? string.Empty;
    }

    private async Task<TResponse> SendBusRequestAndGetResponseAsync<TRequest, TResponse>(
        TRequest request,
        CancellationToken cancellationToken,
        bool exclusive = true,
        string? logId = null)
        where TRequest : BusRequest
        where TResponse : BusResponse
    {
        return await Task.Run(
            () =>
            {
                cancellationToken.ThrowIfCancellationRequested();

                var response = default(TResponse)!;
                // Non-exclusive calls, such as the generic-settings list, and requests without a
                // device id skip the per-device lock. They can therefore run at the same time as
                // locked requests to the same device.
                if (exclusive && !string.IsNullOrWhiteSpace(request.DeviceId))
                {
                    // Requests for one device path are serialized by locking that path's lock
                    // object. The indexer throws KeyNotFoundException when the path was never
                    // enumerated or attached, or has already been detached.
                    lock (devicePathToSettingsLock[request.DeviceId])
                    {
                        response = SendBusRequestAndGetResponse<TRequest, TResponse>(request, logId);
                    }
                }
                else
                {
                    response = SendBusRequestAndGetResponse<TRequest, TResponse>(request, logId);
                }

                return response;
            },
            cancellationToken);
    }

    private TResponse SendBusRequestAndGetResponse<TRequest, TResponse>(TRequest request, string? logId = null)
        where TRequest : BusRequest
        where TResponse : BusResponse
    {
        var messageBytes = SerializeRequest(request);

        // Any serialized object is at least "{}" plus the terminator, which is 3 bytes. A shorter
        // array means serialization produced nothing usable.
        if (messageBytes.Length < 2)
        {
            throw new ArgumentException("request array is too short");
        }

        var bus_response = IntPtr.Zero;
        CheckErrorCode(dll.jalrelix_request(messageBytes, ref bus_response), "sending request failed");

        var serializedResponse = dll.jalrelix_get_utf8(bus_response);
        // The native response buffer is freed as soon as it has been copied into a managed string.
        // If anything below throws, nothing native remains to release.
        dll.jalrelix_free(bus_response);

        if (!string.IsNullOrWhiteSpace(request.DeviceId) &&
            !string.IsNullOrWhiteSpace(logId) &&
            logger.IsEnabled(Microsoft.Extensions.Logging.LogLevel.Trace))
        {
            Logger.LogTraceOnChange(logger,
                responseMessagesHashCache,
                logId + "_" + request.DeviceId,
                "[{0:l}] Received JalreLix response: {1:l}", request.DeviceId, Logger.RemoveFormatting(serializedResponse));
        }

        if (string.IsNullOrWhiteSpace(serializedResponse))
        {
            throw new InvalidOperationException("response is empty or null");
        }

        // The response is parsed twice. The first parse, as the base type, only reads Successful
        // and ErrorMessage, so that a bus error is raised as that message instead of failing to
        // bind to the specific response type.
        var baseResponse = JsonSerializer.Deserialize<BusResponse>(serializedResponse, DefaultJsonOptions.Deserialize)
                           ?? throw new InvalidOperationException("response could not be deserialized into BusResponse");

        CheckResponseForErrors(baseResponse);

        var response = JsonSerializer.Deserialize<TResponse>(serializedResponse, DefaultJsonOptions.Deserialize);
        if (response == null!)
        {
            throw new InvalidOperationException($"response could not be deserialized into {typeof(TResponse).Name}");
        }

        return response;
    }

    private void CheckResponseForErrors(BusResponse response)
    {
        if (!response.Successful)
        {
            throw new InvalidOperationException("operation unsuccessful, " + (string.IsNullOrWhiteSpace(response.ErrorMessage) ? "unknown error" : response.ErrorMessage));
        }
    }

    private int GetDeviceHandle(string path)
    {
        // This is a linear scan over handles. When no path matches, the default KeyValuePair gives
        // key 0, so handle 0 is treated as "not found" and can never be returned.
        var deviceId = deviceHandleToPathVidPid.FirstOrDefault(keyValue =>
        {
            var (devicePath, _, _) = keyValue.Value;
            return devicePath == path;
        }).Key;

        if (deviceId == 0)
        {
            throw new ArgumentException("Device with path " + path + " does not exist");
        }

        return deviceId;
    }

    private byte[] EncodeLibraryListForBus()
    {
        var libraryList = string.Join("|", jalreLixLibrariesToExclude.Where(module => !string.IsNullOrEmpty(module))) + '\0';
        return Encoding.UTF8.GetBytes(libraryList);
    }

    private static byte[] SerializeRequest<T>(T request)
        where T : BusRequest
    {
        // The native side reads the request as a null-terminated UTF-8 string, so one zero byte is
        // appended after the JSON.
        return JsonSerializer.SerializeToUtf8Bytes(request, DefaultJsonOptions.SerializeForDeviceBus).Append((byte)0).ToArray();
    }

    private static void CheckErrorCode(JalreLixDllResult errorCode, string message)
    {
        var errorText = errorCode switch
        {
            JalreLixDllResult.Success => "operation finished successfully",
            JalreLixDllResult.Failure => "operation failed",
            JalreLixDllResult.BufferTooSmall => "buffer too small",
            JalreLixDllResult.IllegalArgument => "illegal argument",
            JalreLixDllResult.NotFound => "not found",
            JalreLixDllResult.NotSupported => "not supported",
            JalreLixDllResult.DataNotAvailable => "data not available",
            JalreLixDllResult.Busy => "busy",
            JalreLixDllResult.UsageNotFound => "usage not found",
            JalreLixDllResult.NotImplemented => "not implemented",
            JalreLixDllResult.InvalidProductSerialNumber => "invalid product serial number",
            JalreLixDllResult.InvalidProductBuildNumber => "invalid product build number",
            JalreLixDllResult.InvalidReference => "invalid reference",
            JalreLixDllResult.InvalidPointer => "invalid pointer",
            JalreLixDllResult.InvalidHandle => "invalid handle",
            JalreLixDllResult.InvalidDeviceHandle => "invalid device handle",
            JalreLixDllResult.InvalidDeviceApi => "invalid device api",
            JalreLixDllResult.HidDeviceError => "hid device error",
            JalreLixDllResult.SystemError => "system error",
            JalreLixDllResult.NoMemory => "no memory",
            JalreLixDllResult.NotEnoughMemory => "not enough memory",
            JalreLixDllResult.AccessDenied => "access denied",
            JalreLixDllResult.SharingViolation => "sharing violation",
            JalreLixDllResult.Timeout => "timeout",
            JalreLixDllResult.BladeRunnerNotSupported => "blade runner not supported",
            JalreLixDllResult.BladeRunnerProtocolError => "blade runner protocol error",
            JalreLixDllResult.BladeRunnerResultException => "blade runner result exception",
            JalreLixDllResult.BladeRunnerBadVersion => "blade runner bad version",
            JalreLixDllResult.BladeRunnerCancelled => "blade runner cancelled",
            JalreLixDllResult.BladeRunnerCanRepeat => "blade runner can repeat",
            JalreLixDllResult.HidWriteError => "hid write error",
            JalreLixDllResult.HidReadError => "hid read error",
            JalreLixDllResult.IoSystemError => "io system error",
            JalreLixDllResult.StdLibException => "stdlib exception",
            JalreLixDllResult.QueueCancelled => "queue cancelled",
            JalreLixDllResult.DeviceAlreadyExists => "device already exists",
            JalreLixDllResult.DeviceNotConnected => "device not connected",
            JalreLixDllResult.ServiceClosed => "service closed",
            JalreLixDllResult.JsonSyntaxError => "json syntax error",
            JalreLixDllResult.JsonInvalidRequestList => "json invalid request list",
            JalreLixDllResult.JsonInvalidRequest => "json invalid request",
            _ => "Unknown result",
        };

        // The text is resolved for every code, but an exception is thrown only for codes other
        // than Success. The message includes the numeric code, so values missing from the table
        // stay identifiable.
        if (errorCode != JalreLixDllResult.Success)
        {
           throw new InvalidOperationException($"{message}, {errorText} ({(int)errorCode})");
        }
    }

    private static string DevicePropertyToSettingName(DeviceProperty deviceProperty)
    {
        return deviceProperty switch
        {
            DeviceProperty.ProductId => "product_id",
            DeviceProperty.VendorId => "vendor_id",
            DeviceProperty.ProductName => "product_name",
            DeviceProperty.ManufacturerName => "manufacturer",
            DeviceProperty.SerialNumberGenes => "Serial Number",
            DeviceProperty.SerialNumberTattoo => "Serial Number Tattoo",
            DeviceProperty.BuildCode => "Build Code",
            DeviceProperty.VersionNumber => "product_version",
            DeviceProperty.BladeRunnerAddress => "Bladerunner Address",
            DeviceProperty.ParentId => "Product Parent ID",
            DeviceProperty.FirmwareComponentsVersions => "Firmware Version",
            DeviceProperty.DeviceState => "Device State",
            DeviceProperty.DeviceType => "device_type",
            _ => string.Empty,
        };
    }

    private static string GetGenericSettingValueAsString(GenericSetting? setting)
    {
        if (setting is null || setting.Value is null)
        {
            return string.Empty;
        }

        return setting.Value.ToString() ?? string.Empty;
    }

    private static void ValidateReceivedSettingValue(Setting setting)
    {
        if (setting == null)
        {
            throw new InvalidOperationException("received setting is null");
        }

        if (string.IsNullOrWhiteSpace(setting.Name))
        {
            throw new InvalidOperationException("received setting has no name");
        }

        // A setting change must carry either a scalar value or a compound value. If both are null
        // it is rejected before debouncing.
        if (setting.ValueCompound == null && setting.Value == null)
        {
            throw new InvalidOperationException("received setting does not have a value nor a value compound");
        }
    }

    private BusRequest BuildBusRequest(string method, string deviceId, string resourceId, BusRequestParams? requestParams = null)
    {
        return new()
        {
            Method = method,
            RequestId = Interlocked.Increment(ref requestId),
            DeviceId = deviceId,
            ResourceId = resourceId,
            Params = requestParams
        };
    }

    private BusGetSettingRequest BuildBusGetSettingRequest(string deviceId, string settingsName)
    {
        return new()
        {
            Method = "GET",
            RequestId = Interlocked.Increment(ref requestId),
            DeviceId = deviceId,
            ResourceId = "/device/settings",
            Params = new BusGetSettingParams()
            {
                Name = settingsName
            }
        };
    }

    private BusGetSettingRequest BuildBusCheckFirmwareUpdateRequest(string deviceId)
    {
        return new()
        {
            Method = "GET",
            RequestId = Interlocked.Increment(ref requestId),
            DeviceId = deviceId,
            ResourceId = "/device/firmware",
            Params = new BusGetSettingParams()
            {
                Name = FirmwareUpdateCheckRequestParam
            }
        };
    }

    private BusGetSettingRequest BuildBusExecuteFirmwareUpdateRequest(string deviceId)
    {
        return new()
        {
            Method = "GET",
            RequestId = Interlocked.Increment(ref requestId),
            DeviceId = deviceId,
            ResourceId = "/device/firmware",
            Params = new BusGetSettingParams()
            {
                Name = FirmwareUpdateExecuteRequestParam
            }
        };
    }

    private BusRequest BuildBusListGenericSettingRequest(string deviceId)
    {
        return new()
        {
            Method = "LIST",
            RequestId = Interlocked.Increment(ref requestId),
            DeviceId = deviceId,
            ResourceId = "/device/generic",
        };
    }

    private BusRequest BuildBusListSettingRequest(string deviceId, bool includeCurrentSettingValues)
    {
        return new()
        {
            Method = "LIST",
            RequestId = Interlocked.Increment(ref requestId),
            DeviceId = deviceId,
            ResourceId = "/device/settings",
            Params = new BusRequestParams
            {
                GetValues = includeCurrentSettingValues,
            }
        };
    }

    private BusSetSettingRequest BuildBusSetSettingRequest(DeviceSettingRequestData deviceSettingRequestData)
    {
        return new()
        {
            Method = "SET",
            RequestId = Interlocked.Increment(ref requestId),
            DeviceId = deviceSettingRequestData.Path,
            ResourceId = "/device/settings",
            Params = new BusSetSettingParams
            {
                Name = deviceSettingRequestData.SettingName,
                AutoMode = deviceSettingRequestData.AutoMode,
                Value = deviceSettingRequestData.SettingValue,
                ValueCompound = deviceSettingRequestData.SettingValueCompound,
            }
        };
    }
}
