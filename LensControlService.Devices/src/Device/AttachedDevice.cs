using System.Collections.Concurrent;
using System.Collections.Immutable;
using Microsoft.Extensions.Logging;
using LensControlService.CloudConnectivity.GraphQl;
using LensControlService.CloudConnectivity.GraphQl.DataModel;
using LensControlService.DeviceLibraries;
using LensControlService.Events;
using LensControlService.ValnenexDeviceApi;
using LensControlService.Utilities;
using LensControlService.Utilities.Device;
using LensControlService.Utilities.DeviceStructures;
using LensControlService.DeviceLibraries.JalreLix.Dll.DataModel;
using LensControlService.DeviceLibraries.JalreLix.Dll.Notifications;
using LensControlService.Interfaces.ClientContext;
using DataModelDeviceState = LensControlService.CloudConnectivity.GraphQl.DataModel.DeviceState;
using Microsoft.Extensions.Options;
using System.Text.Json;
using LensControlService.Devices.Configuration;
using LensControlService.Devices.Device.Certificates;

namespace LensControlService.Devices.Device;

internal sealed class AttachedDevice : IAttachedDevice, IDevice, IDisposable
{
    private const string AuthPathIdentifier = "AUTH";
    private const int LeftEarbudStateIndex = 1;
    private const int RightEarbudStateIndex = 2;
    private const int ChargeCaseStateIndex = 0;
    private const string PrimaryDevicePropertyName = "Primary Device";
    private const string StatusPropertyName = "Status";
    private const string TC10DevicePid = "TC10";
    private const string DeviceComponentsStatusSettingName = "Device Components Status";
    private const string BladerunnerDfuProtocolTypeSettingName = "Bladerunner DFU Protocol Type";
    private const string PeripheralStatusChangeEventType = "device_status_change";

    private readonly bool includeAllDevices;
    private readonly HashSet<string> unsupportedSettings =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly object unsupportedSettingsLock = new();
    private readonly CancellationTokenSource cancellationTokenSource = new();
    private readonly int lensDeviceIdRetryMax;
    private readonly int lensDeviceIdRetryInitialDelayMs;
    private readonly ILogger<AttachedDevice> logger;
    private readonly IDeviceEnumeration deviceEnumeration;
    private readonly IDeviceOperations deviceOperations;
    private readonly IDeviceEvents deviceEvents;
    private readonly IGraphQlQuery graphQlQuery;
    private readonly IHardwareProductDataProvider hardwareProductDataProvider;
    private readonly ISettingsProvider settingsProvider;
    private readonly ISubscription subscription;
    private string logDeviceId = string.Empty;
    private string parentBusDeviceId = string.Empty;
    private string provisioningDeviceId = string.Empty;
    private PeerDevices peerDevices;
    private bool identityInitialized;
    private bool isThirdPartyDevice;
    private bool disposed;

    private ImmutableList<ConnectionDetails> connectionDetails = ImmutableList<ConnectionDetails>.Empty;
    
    public string IntermittentDeviceId { get; } = Guid.NewGuid().ToString();
    public string DeviceId { get; private set; } = string.Empty;

    private ConcurrentDictionary<string, Connection> Connections { get; } = new();

    private ConcurrentDictionary<string, bool> MatchedFirmwareDetails { get; } = new();

    public string ProductName { get; private set; } = string.Empty;

    public string ProductQuickStartUrl { get; private set; } = string.Empty;

    public string ProductUserGuideUrl { get; private set; } = string.Empty;

    public ProductImages ProductImages { get; private set; } = new();

    public string SystemName { get; private set; } = string.Empty;

    public SupportData SupportData { get; private set; } = new();

    public string Address { get; private set; } = string.Empty;

    public event Action<IAttachedDevice>? Updated;

    public event Action<IAttachedDevice>? Activated;

    public event Action<IAttachedDevice>? Detached;

    public event Action<IAttachedDevice, DeviceManagedDFUStatus>? DeviceManagedDFUStatusChanged;

    public event Action<IAttachedDevice, Setting>? SettingChanged;

    public string ManufacturerName { get; private set; } = string.Empty;

    public string SerialNumber { get; private set; } = string.Empty;

    public string RecoveryArchivePath { get; private set; } = string.Empty;

    public string VersionNumber { get; private set; } = string.Empty;

    public string BladeRunnerAddress { get; private set; } = string.Empty;

    public string ParentDeviceId { get; private set; } = string.Empty;

    public DeviceType DeviceType { get; private set; } = DeviceType.Unknown;

    public string TattooSerialNumber { get; private set; } = string.Empty;

    public EarbudSide? PrimaryEarbudSide { get; private set; }

    public string PrimaryConnectionBusDeviceId => primaryConnection?.BusDeviceId ?? string.Empty;

    public string UsbConnectionBusDeviceId => Connections.TryGetValue("USB", out Connection? c) ? c.BusDeviceId : string.Empty;

    private string ColorCode { get; set; } = string.Empty;

    public string BuildCode { get; private set; } = string.Empty;

    public string FirmwareVersion { get; private set; } = string.Empty;

    public string LensProductId { get; private set; } = string.Empty;

    public int Pid { get; private set; }

    public int Vid { get; private set; }

    public int HeadsetPid { get; private set; }

    public string MacAddress { get; private set; } = string.Empty;

    public string LensDeviceId { get; private set; } = string.Empty;

    public bool IsMultiConnected => Connections.Count > 1;

    public string DeviceConnectionTypeToHostPc
    {
        get
        {
            // Bluetooth is reported whenever present. Otherwise the first key in dictionary order
            // is reported.
            if (Connections.ContainsKey("Bluetooth"))
            {
                return "Bluetooth";
            }
            else if (!Connections.IsEmpty)
            {
                return Connections.Keys.First();
            }

            return string.Empty;
        }
    }

    public HardwareModel HardwareModel { get; private set; } = new();

    public bool IsAbleToBePrimaryForCallControl { get; private set; }

    public DeviceDfuProtocol DfuProtocol { get; private set; }

    public string BladerunnerDfuProtocolType { get; private set; }

    /// <summary>
    /// The tattoo serial is preferred for display whenever it is not blank.
    /// </summary>
    public string DisplaySerialNumber => !string.IsNullOrWhiteSpace(TattooSerialNumber) ? TattooSerialNumber : SerialNumber;

    public bool SupportsBulkSettingsReading { get; private set; } = true;

    public bool IsLanguageChangeForbidden { get; private set; }

    public bool HasChargeCase { get; private set; }

    public DfuRunningState DfuExecutorState { get; private set; } = DfuRunningState.Detached;

    public DfuRunningState DfuRunningState => DfuExecutorState;

    public bool DetachWasBlocked { get; private set; }

    public DeviceEncryption DeviceEncryption { get; private set; } = DeviceEncryption.Unknown;

    /// <summary>
    /// Each access reloads the property from the device, so reading this is a blocking device call.
    /// </summary>
    public FirmwareComponentsVersions FirmwareComponentsVersions =>
        FirmwareComponentsVersionsParsers.FromDeviceJson(
            LoadTextProperty(DeviceProperty.FirmwareComponentsVersions));

    public List<DeviceComponentInput> FirmwareComponentsForMatching =>
        FirmwareComponentsVersionsParsers.ConvertDeviceJsonToFirmwareQueryInput(
            LoadTextProperty(DeviceProperty.FirmwareComponentsVersions));

    /// <summary>
    /// A new snapshot is built on every access. LastAttachedUtc is always the moment of the read,
    /// and Attached is always true.
    /// </summary>
    public DeviceData Properties =>
        new()
        {
            DeviceId = DeviceId,
            ParentDeviceId = ParentDeviceId,
            Pid = Pid.ToHexString(),
            Vid = Vid.ToHexString(),
            PrimaryConnectionBusDeviceId = PrimaryConnectionBusDeviceId,
            ProductName = ProductName,
            ManufacturerName = ManufacturerName,
            SerialNumber = SerialNumber,
            TattooSerialNumber = TattooSerialNumber,
            DisplaySerialNumber = DisplaySerialNumber,
            BuildCode = BuildCode,
            FirmwareComponents = FirmwareComponentsVersions,
            FirmwareVersion = FirmwareVersion,
            Attached = true,
            DfuMode = DfuExecutorState == DfuRunningState.Running,
            BladerunnerDfuProtocolType = BladerunnerDfuProtocolType ?? string.Empty,
            LastAttachedUtc = DateTime.UtcNow,
            State = State,
            MultiComponentState = MultiComponentState,
            LensProductId = LensProductId,
            DfuProtocol = DfuProtocol,
            Address = Address,
            DeviceConnectionTypeToHostPc = DeviceConnectionTypeToHostPc,
            MacAddress = MacAddress,
            SystemName = SystemName,
            LensDeviceId = LensDeviceId,
            DeviceType = DeviceType,
            ProductQuickStartUrl = ProductQuickStartUrl,
            ProductUserGuideUrl = ProductUserGuideUrl,
            ProductImages = ProductImages,
            IsAbleToBePrimaryForCallControl = IsAbleToBePrimaryForCallControl,
            UsbConnectionBusDeviceId = UsbConnectionBusDeviceId,
            PeerDevices = peerDevices,
            IsConnectedDirectlyViaUsb = Connections.ContainsKey("USB") && !IsMultiConnected && string.IsNullOrEmpty(parentBusDeviceId),
            ColorCode = ColorCode,
            PrimaryEarbudSide = PrimaryEarbudSide,
            HardwareModel = HardwareModel,
            BluetoothAddress = Connections.TryGetValue("Bluetooth", out var c) ? c.Address : string.Empty,
            ConnectionDetails = connectionDetails,
            IsThirdPartyDevice = isThirdPartyDevice,
            SupportData = SupportData,
            HasChargeCase = HasChargeCase,
            RecoveryArchivePath = RecoveryArchivePath,
            WasActiveBeforeDetach = WasActiveBeforeDetach,
            EarCushionType = EarCushionType,
            IsLanguageChangeForbidden = IsLanguageChangeForbidden,
            DeviceEncryption = DeviceEncryption
        };

    /// <summary>
    /// A device counts as active only when it has a DeviceId and is neither NotActivated nor
    /// Faulted. A Detached device counts as active only when the client context includes all
    /// devices.
    /// </summary>
    public bool Active =>
        State is not (DeviceState.NotActivated or DeviceState.Faulted) &&
        (includeAllDevices || State != DeviceState.Detached) &&
        !string.IsNullOrWhiteSpace(DeviceId);

    public async Task<List<Setting>> GetSettingsAsync(
        CancellationToken cancellationToken) =>
        await settingsProvider.GetSettingsAsync(PrimaryConnectionBusDeviceId, true,
            cancellationToken);

    public async Task<List<Setting>> GetSettingsMetadataAsync(
        CancellationToken cancellationToken) =>
        await settingsProvider.GetSettingsAsync(
            PrimaryConnectionBusDeviceId, false, cancellationToken);

    public async Task<Setting> GetSettingAsync(
        string name,
        CancellationToken cancellationToken) =>
        await settingsProvider.GetSettingAsync(
            PrimaryConnectionBusDeviceId, name, cancellationToken);

    public async Task<string?> CheckFirmwareUpdateAsync(
        CancellationToken cancellationToken) =>
        await settingsProvider.CheckFirmwareUpdateAsync(
            PrimaryConnectionBusDeviceId,
            cancellationToken);

    public async Task<bool> RequestFirmwareUpdateAsync(
        CancellationToken cancellationToken) =>
        await settingsProvider.SendFirmwareUpdateRequestAsync(PrimaryConnectionBusDeviceId,
            cancellationToken);

    public async Task SetSettingAsync(
        string name,
        object value,
        IEnumerable<BusListSettingsValueCompound>? valuesCompound,
        bool autoMode,
        CancellationToken cancellationToken)
    {
        await settingsProvider.SetSettingAsync(
            new DeviceSettingRequestData
            {
                DeviceType = DeviceType,
                Path = PrimaryConnectionBusDeviceId,
                SettingName = name,
                SettingValue = value,
                AutoMode = autoMode,
                SettingValueCompound = valuesCompound,
            }, cancellationToken);
    }

    /// <summary>
    /// The setter is public, so outside code can change State directly. The DFU helpers below
    /// depend on the exact value.
    /// </summary>
    public DeviceState State { get; set; }

    public MultiComponentState MultiComponentState { get; private set; }

    public bool WasActiveBeforeDetach { get; private set; }

    public EarCushionType? EarCushionType { get; set; }

    /// <summary>
    /// The instance subscribes to enumeration, event and settings sources here. Dispose must be
    /// called to unsubscribe, or the sources keep the instance alive.
    /// </summary>
    public AttachedDevice(
        ILoggerFactory loggerFactory,
        IDeviceEnumeration deviceEnumeration,
        IDeviceOperations deviceOperations,
        IDeviceEvents deviceEvents,
        IGraphQlQuery graphQlQuery,
        ISubscription subscription,
        ICertificatesUtilities certificateUtilties,
        IOptions<LensDeviceIdOptions> lensDeviceIdOptions,
        IHardwareProductDataProvider hardwareProductDataProvider,
        IClientContextProvider clientContextProvider,
        IServiceProvider serviceProvider,
        DeviceType deviceType)
    {
        logger = loggerFactory.CreateLogger<AttachedDevice>();
        this.deviceEnumeration = deviceEnumeration;
        this.deviceOperations = deviceOperations;
        this.deviceEvents = deviceEvents;
        this.graphQlQuery = graphQlQuery;
        this.subscription = subscription;
        this.hardwareProductDataProvider = hardwareProductDataProvider;
        this.subscription = subscription;
        includeAllDevices = clientContextProvider.IncludeAllDevices;
        lensDeviceIdRetryMax = lensDeviceIdOptions.Value.LensDeviceIdRetryMax;
        lensDeviceIdRetryInitialDelayMs = lensDeviceIdOptions.Value.LensDeviceIdRetryInitialDelayMs;
        logDeviceId = IntermittentDeviceId;
        DeviceType = deviceType;
        settingsProvider = new SettingsProvider(
            loggerFactory,
            this,
            deviceOperations,
            graphQlQuery,
            deviceEvents,
            subscription,
            certificateUtilties,
            serviceProvider,
            deviceType);

        deviceEnumeration.Attached += OnAttached;
        deviceEnumeration.Detached += OnDetached;
        deviceEvents.Updated += OnUpdated;
        deviceEvents.SystemEvent += OnDeviceSystemEvent;
        deviceEvents.DeviceManagedDFUStatusChanged += OnDFUStatusChanged;
        settingsProvider.SettingChanged += OnSettingChanged;
    }

    /// <summary>
    /// Adjust refreshes the connection and naming details. State is changed only when the
    /// notification comes from the primary connection.
    /// </summary>
    private void Adjust(DeviceNotificationData data, bool ignorePidUpdate)
    {
        AddConnection(data);

        if (PrimaryConnectionBusDeviceId == data.BusDeviceId)
        {
            State = data.State;
        }

        Address = data.Address;
        DfuProtocol = data.DfuProtocol;
        parentBusDeviceId = data.ParentBusDeviceId;
        ProductName = data.Name;
        SystemName = data.Name;
        IsAbleToBePrimaryForCallControl = data.IsAbleToBePrimaryForCallControl;

        // Bladerunner4 reattaches skip the Pid adjustment, because the Pid is already the normal
        // value.
        if (!ignorePidUpdate)
        {
            AdjustPidForDfu(data);
        }
    }

    /// <summary>
    /// After a full detach, earbud states become Unknown, and this is copied to the peer record so
    /// stale "attached" earbuds are not reported.
    /// </summary>
    private void Detach(DeviceNotificationData data)
    {
        State = data.State;
        if (MultiComponentState != null)
        {
            MultiComponentState = new MultiComponentState()
            {
                LeftEarbud = DeviceState.Unknown,
                RightEarbud = DeviceState.Unknown,
            };
            UpdatePeerDeviceState();
        }

        // A Bladerunner4 device drops its DFU protocol on detach. Its next attach then starts
        // without DFU handling.
        if (data.DfuProtocol == DeviceDfuProtocol.Bladerunner4)
        {
            DfuProtocol = DeviceDfuProtocol.None;
        }
    }

    /// <summary>
    /// These two methods only move between Dfu and DfuStuck. From any other state they do nothing.
    /// </summary>
    public void StuckInDfu()
    {
        if (State == DeviceState.Dfu)
        {
            State = DeviceState.DfuStuck;
        }
    }

    public void StuckInDfuRecoveredToDfu()
    {
        if (State == DeviceState.DfuStuck)
        {
            State = DeviceState.Dfu;
        }
    }

    public void Reboot()
    {
        deviceOperations.Reboot(PrimaryConnectionBusDeviceId);
    }

    public void Reset()
    {
        deviceOperations.Reset(PrimaryConnectionBusDeviceId);
    }

    public void PrepareForDfu()
    {
        // The executor state is set first, even when the device is already in Dfu. Attach and
        // detach handling uses this value to suppress events.
        DfuExecutorState = DfuRunningState.Running;

        if (State == DeviceState.Dfu)
        {
            return;
        }

        // Only DeviceBlueToolPecos devices are put into DFU over each of their connections. Other
        // protocols only change the reported state.
        if (DfuProtocol != DeviceDfuProtocol.DeviceBlueToolPecos)
        {
            State = DeviceState.Dfu;
            return;
        }

        try
        {
            foreach (var connection in Connections)
            {
                deviceOperations.PrepareForDfu(connection.Value.BusDeviceId);
            }
        }
        catch
        {
            // When any connection fails to enter DFU, the state is reverted to Attached and the
            // error is rethrown. Connections already switched are left as they are.
            State = DeviceState.Attached;
            throw;
        }
    }

    public void PrepareBeforeDfu()
    {
        State = DeviceState.PreparingToDfu;
    }

    public void ReleaseFromDfu()
    {
        // The executor is released first, so the detach and attach events that follow are no
        // longer suppressed.
        DfuExecutorState = DfuRunningState.Detached;

        if (State != DeviceState.Dfu)
        {
            return;
        }

        if (DfuProtocol == DeviceDfuProtocol.DeviceBlueToolPecos)
        {
            // With several links, the state is left Unknown until notifications from those links
            // restore it.
            if (IsMultiConnected)
            {
                State = DeviceState.Unknown;
            }

            foreach (var connection in Connections)
            {
                deviceOperations.ReleaseFromDfu(connection.Value.BusDeviceId);
            }

            return;
        }

        // A Bladerunner4 device is left in DfuStuck rather than Attached until it reattaches in
        // normal mode.
        State = DfuProtocol == DeviceDfuProtocol.Bladerunner4
                    ? DeviceState.DfuStuck
                    : DeviceState.Attached;
    }

    private void UpdateDeviceDetailsFromProductCatalog()
    {
        // This runs without waiting, so callers return before the catalog data arrives. Only the
        // catalog request has the 5-second limit. The name and firmware reads use the instance
        // token, which Dispose cancels.
        Task.Run(async () =>
        {
            using var cancellation = new CancellationTokenSource();

            // Without a product ID or Pid, there is nothing to look up, and no event is raised.
            if (string.IsNullOrWhiteSpace(LensProductId) || Pid == 0)
            {
                return;
            }

            cancellation.CancelAfter(TimeSpan.FromSeconds(5));
            var getDeviceCatalogDataTask = hardwareProductDataProvider
                .GetDataAsync(LensProductId, cancellation.Token);

            var getSettingValueTask = GetSettingValueAsStringAsync("Custom Name", cancellationTokenSource.Token);
            var verifyFirmwareVersionTask = VerifyFirmwareVersionAsync();

            await Task.WhenAll(getDeviceCatalogDataTask, getSettingValueTask, verifyFirmwareVersionTask);

            logger.LogDebug(
                "[{LogDeviceId:l}] Adjusted firmware version to {FirmwareVersion}",
                logDeviceId,
                FirmwareVersion);

            var name = getSettingValueTask.Result;
            var hasCustomName = !string.IsNullOrEmpty(name);
            // A user-set custom name, or a camera's own name, is never replaced by the catalog
            // name.
            var retainDeviceName = hasCustomName || DeviceType == DeviceType.COMPUTER_CAMERA;

            if (hasCustomName)
            {
                // Custom names can end in NUL padding, which is trimmed off.
                ProductName = name.Trim('\0');
            }

            var data = getDeviceCatalogDataTask.Result;

            // if GetDataAsync returned null, exit
            if (data is null)
            {
                // With no catalog data, Updated is still raised when the name or firmware version
                // may have changed.
                if (retainDeviceName || verifyFirmwareVersionTask.IsCompletedSuccessfully)
                {
                    Updated?.Invoke(this);
                }

                return;
            }

            if (!retainDeviceName)
            {
                ProductName = data.ProductName;
            }

            ProductQuickStartUrl = data.QuickStartUrl ?? string.Empty;
            ProductUserGuideUrl = data.UserGuideUrl ?? string.Empty;
            ProductImages = data.ProductImages;
            HardwareModel = data.HardwareModel;
            SupportData = data.SupportData;

            // A name already set from the device is kept. Only an empty SystemName takes the
            // catalog name.
            if (string.IsNullOrEmpty(SystemName))
            {
                SystemName = ProductName;
            }

            Updated?.Invoke(this);

            subscription.Publish(new DeviceUpdatedFromProductCatalog
            {
                // No entry means the cloud match failed, which is no match.
                DidMatchFirmwareVersionToCloud = MatchedFirmwareDetails.GetValueOrDefault(DeviceId),
                DeviceId = DeviceId,
                FirmwareVersion = FirmwareVersion,
                Pid = LensProductId,
                DeviceData = Properties,
            });
        });
    }

    public void Attach(
        DeviceNotificationData data,
        IReadOnlyDictionary<string, IDevice>? idToHistoricalDevice = null)
    {
        AddConnection(data);
        parentBusDeviceId = data.ParentBusDeviceId;
        Address = data.Address;
        HeadsetPid = data.HeadsetPid;
        IsLanguageChangeForbidden = data.IsLanguageChangeForbidden;
        HasChargeCase = data.HasChargeCase;
        RecoveryArchivePath = data.RecoveryArchivePath;
        DeviceEncryption = data.DeviceEncryption;

        // specific to IPC devices (but may be used as fallback for non-IPC devices)
        ProductName = !string.IsNullOrWhiteSpace(data.Name) ? data.Name : LoadTextProperty(DeviceProperty.ProductName) ?? string.Empty;
        SystemName = ProductName;

        // Only devices handled by "HPDocks" carry a provisioning ID. It overrides the derived
        // identity later.
        provisioningDeviceId = data.HandledBy == "HPDocks" ? GetSettingValueAsString("Provisioning Device Id") : string.Empty;

        // Update must run before the persistent identity is set up, because it generates DeviceId
        // and reads the MAC address.
        Update(data);

        InitializePersistentIdentity(
            idToHistoricalDevice?.GetValueOrDefault(DeviceId),
            data.Connection);

        if (Active)
        {
            // The firmware version is written synchronously before Activated is raised, so
            // listeners read the same value.
            settingsProvider.SetSettingAsync(
                new DeviceSettingRequestData
                {
                    DeviceType = DeviceType,
                    Path = data.BusDeviceId,
                    SettingName = "Firmware Version",
                    SettingValue = FirmwareVersion,
                }, CancellationToken.None).Wait();

            Activated?.Invoke(this);
            UpdateDeviceDetailsFromProductCatalog();
        }
    }

    private void OnDeviceSystemEvent(DeviceSystemEventNotification deviceStatusChangeEvent)
    {
        if (!IsEventForThisDevice(deviceStatusChangeEvent.DeviceId)) 
        {
            return;
        }

        // Only device status change notifications are handled. Any other type throws back to the
        // event source.
        if (deviceStatusChangeEvent?.Notification?.Type == PeripheralStatusChangeEventType)
        {
            OnPeripheralStatusChangeEvent(deviceStatusChangeEvent);
        }
        else
        {
            throw new Exception($"Received unrecognized SystemEvent notification of type: {deviceStatusChangeEvent?.Notification?.Type}.");
        }
    }

    private void OnDFUStatusChanged(BusFirmwareUpdateNotification firmwareUpdateEvent)
    {
        if (!IsEventForThisDevice(firmwareUpdateEvent.DeviceId)) 
        {
            return;
        }

        // Notifications without a state, or with an Unknown state, are dropped and not forwarded.
        var status = firmwareUpdateEvent.Notification?.State ?? DeviceDFUState.Unknown;

        if (status == DeviceDFUState.Unknown)
        {
            logger.LogDebug("[{LogDeviceId:l}] Unknown firmware update event for device, ignoring.", logDeviceId);
            return;
        }

        var dfuStatus = new DeviceManagedDFUStatus()
        {
            State = status,
            Version = firmwareUpdateEvent.Notification?.FirmwareUpdateInfo?.Version ?? string.Empty,
            Success = firmwareUpdateEvent.Notification?.FirmwareUpdateInfo?.Success ?? false,
        };

        DeviceManagedDFUStatusChanged?.Invoke(this, dfuStatus);
    }

    private void OnPeripheralStatusChangeEvent(DeviceSystemEventNotification deviceStatusChangeEvent)
    {
        // Notifications without a JSON payload, or whose payload does not deserialize, are
        // ignored.
        if (deviceStatusChangeEvent?.Notification?.Event?.EventData is not JsonDocument dataDoc)
        {
            return;
        }

        DeviceAttachedPeripheral? device = JsonSerializer.Deserialize<DeviceAttachedPeripheral>(dataDoc);

        if (null == device)
        {
            return;
        }

        // Both the device and the MAC field carry LensDeviceId.
        subscription.Publish(new DeviceAttachedPeripheralsChanged
        {
            DeviceId = LensDeviceId,
            Mac = LensDeviceId,
            NewDevices = [device]
        });
    }
    
    private bool OnAttached(DeviceNotificationData data)
    {
        if (!IsNotificationForThisDevice(data))
        {
            return false;
        }

        // A Bladerunner4 reattach during DFU only refreshes details. Returning true claims the
        // notification without raising any event.
        if (data.DfuProtocol == DeviceDfuProtocol.Bladerunner4)
        {
            DetachWasBlocked = false;
            Adjust(data, ignorePidUpdate: data.DfuProtocol == DeviceDfuProtocol.Bladerunner4);
            if (DfuRunningState == DfuRunningState.Running)
            {
                return true;
            }
        }
        else if (DfuProtocol == DeviceDfuProtocol.DeviceBlueToolPecos && DfuRunningState == DfuRunningState.Running)
        {
            return true;
        }

        AddConnection(data);

        WasActiveBeforeDetach = Active;
        if (Active)
        {
            Updated?.Invoke(this);
        }

        return true;
    }

    private bool OnDetached(DeviceNotificationData data)
    {
        if (!IsNotificationForThisDevice(data))
        {
            return false;
        }

        // For DeviceBlueToolPecos, a detach from a bus ID this device does not hold is claimed but
        // has no effect.
        if (DfuProtocol == DeviceDfuProtocol.DeviceBlueToolPecos &&
            !Connections.Values.Any(c => c.BusDeviceId == data.BusDeviceId))
        {
            return true;
        }

        // Outside DFU, only the detached link is removed. The device stays attached while any
        // other link remains, or while it is in Dfu state.
        if (DfuRunningState != DfuRunningState.Running)
        {
            RemoveConnection(data);

            if (State == DeviceState.Dfu)
            {
                if (logger.IsEnabled(LogLevel.Debug))
                {
                    logger.LogDebug(
                        "[{LogDeviceId:l}] Detach suppressed after connection {Connection} detached, device in DFU mode",
                        logDeviceId,
                        data.BusDeviceId);
                }

                return true;
            }

            if (!Connections.IsEmpty)
            {
                Updated?.Invoke(this);
                if (logger.IsEnabled(LogLevel.Debug))
                {
                    logger.LogDebug(
                        "[{LogDeviceId:l}] Detach of connection {Connection} applied, {ConnectionCount:l} connections remaining",
                        logDeviceId,
                        data.BusDeviceId,
                        Connections.Count);
                }

                return true;
            }
        }

        Detach(data);
        // When a Bladerunner3 device detaches during DFU, its state is updated but Detached is not
        // raised. DetachWasBlocked records this for the DFU flow.
        if (DfuRunningState == DfuRunningState.Running && data.DfuProtocol == DeviceDfuProtocol.Bladerunner3)
        {
            DetachWasBlocked = true;
            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug(
                    "[{LogDeviceId:l}] Detach partially suppressed after connection {Connection} detached, DFU is running",
                    logDeviceId,
                    data.BusDeviceId);
            }
            return true;
        }

        Detached?.Invoke(this);
        logger.LogDebug("[{LogDeviceId:l}] Detached", logDeviceId);
        return true;
    }

    private void OnUpdated(DeviceNotificationData data)
    {
        if (!IsNotificationForThisDevice(data))
        {
            return;
        }

        // Updates are ignored while the device is in DFU, so reboots during an update do not flip
        // its state.
        if (State == DeviceState.Dfu)
        {
            return;
        }

        // Comparing activity before and after the update turns a change into the event for that
        // change: Activated with a firmware sync and a catalog refresh, Updated, or Detached.
        var wasActive = Active;

        UpdateConnection(data);
        Update(data);

        if (!string.IsNullOrWhiteSpace(data.Name))
        {
            SystemName = data.Name;
        }

        if (Active)
        {
            if (!wasActive)
            {
                settingsProvider.SetSettingAsync(
                    new DeviceSettingRequestData
                    {
                        DeviceType = DeviceType,
                        Path = data.BusDeviceId,
                        SettingName = "Firmware Version",
                        SettingValue = FirmwareVersion,
                    }, CancellationToken.None)
                    .Wait();

                Activated?.Invoke(this);
                UpdateDeviceDetailsFromProductCatalog();
            }
            else
            {
                Updated?.Invoke(this);
            }
        }
        else if (wasActive)
        {
            Detached?.Invoke(this);
        }
    }

    private void OnSettingChanged(Setting setting)
    {
        // Component status changes raise Updated only when the earbud states actually change, and
        // they never raise SettingChanged.
        switch (setting.Name)
        {
            case DeviceComponentsStatusSettingName:
                if (GetMulticomponentStateFromSetting(setting))
                {
                    Updated?.Invoke(this);
                }
                return;
            case "Custom Name":
                // An empty custom name does not replace the product name, but the setting change
                // is still forwarded.
                if (!string.IsNullOrEmpty(setting.ValueString))
                {
                    ProductName = setting.ValueString ?? string.Empty;
                    Updated?.Invoke(this);
                }
                break;
        }

        SettingChanged?.Invoke(this, setting);
    }

    private bool IsEventForThisDevice(string? deviceId)
    {
        // Firmware and system events carry only a device ID. They are matched against the primary
        // bus ID, and a blank ID on either side never matches.
        return
            !string.IsNullOrWhiteSpace(PrimaryConnectionBusDeviceId) &&
            !string.IsNullOrWhiteSpace(deviceId) &&
            PrimaryConnectionBusDeviceId == deviceId;
    }

    private bool IsNotificationForThisDevice(DeviceNotificationData data)
    {
        // A bus ID that is already registered is the cheapest and surest match, so it is checked
        // before any identity heuristics.
        if (Connections.Values.Any(c => c.BusDeviceId == data.BusDeviceId))
        {
            return true;
        }

        if (data.DfuProtocol == DeviceDfuProtocol.Bladerunner4)
        {
            // Bladerunner4 notifications carry a Pid one above the stored Pid, so a match needs
            // Pid + 1 plus the same address or serial. The third branch covers the opposite case:
            // the stored Pid is one above the incoming Pid. Because that is the less certain
            // pairing, it needs both serial and address to agree.
            if ((Pid == data.Pid - 1 && Address == data.Address) ||
                (Pid == data.Pid - 1 && SerialNumber == data.SerialNumber) ||
                (Pid == data.Pid + 1 && SerialNumber == data.SerialNumber && Address == data.Address))
            {
                return true;
            }
        }
        else
        {
            // Outside Bladerunner4, a notification belongs to this device when the Pid matches and
            // so does a non-blank serial or address. A Valnenex vendor ID with the same serial
            // also counts, whatever the Pid. Blank values never match, so two devices that both
            // report empty serials are not merged.
            if (Pid == data.Pid && NonEmptyAndEqual(SerialNumber, data.SerialNumber))
            {
                return true;
            }

            if (Pid == data.Pid && NonEmptyAndEqual(Address, data.Address))
            {
                return true;
            }

            if (IsValnenexVid(data.Vid) && NonEmptyAndEqual(SerialNumber, data.SerialNumber))
            {
                return true;
            }
        }

        return false;
    }

    private static bool NonEmptyAndEqual(string first, string second)
    {
        if (string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(second))
        {
            return false;
        }

        return first == second;
    }

    private static bool IsValnenexVid(int vid) => vid is 0x47F or 0x95D;

    private void Update(DeviceNotificationData data)
    {
        // Both DFU protocol and State are taken only from the primary connection. A secondary
        // link's notification must not change the device state.
        var isPrimary = PrimaryConnectionBusDeviceId == data.BusDeviceId;
        if (isPrimary)
        {
            DfuProtocol = data.DfuProtocol;
        }

        Vid = data.Vid;
        AdjustPidForDfu(data);
        LensProductId = GetLensProductId(data.Connection, data.DeviceEncryption, data.DeviceType);
        SerialNumber = !string.IsNullOrEmpty(data.SerialNumber) ? data.SerialNumber : LoadTextProperty(DeviceProperty.SerialNumber) ?? string.Empty;

        if (isPrimary)
        {
            State = data.State;
        }

        GetDeviceType(data);

        // The firmware version is only read from the device when nothing is set yet. A version
        // already resolved by the cloud match is kept.
        if (string.IsNullOrWhiteSpace(FirmwareVersion))
        {
            FirmwareVersion =
                VersionsHelper.TrimPrecedingLetterVFromVersionString(
                    LoadTextProperty(DeviceProperty.VersionNumber));
        }

        var deviceInfo = new DeviceInfo
        {
            Vid = Vid,
            Pid = Pid,
            ConnectionType = data.Connection,
            SerialNumber = SerialNumber,
            DeviceType = data.DeviceType,
            DeviceAddress = data.Address,
            DevicePath = data.BusDeviceId,
            FirmwareVersion = FirmwareVersion
        };

        // Peer data must be read before the ID is generated, because the charge-case serial is an
        // input to it.
        GetPeerDeviceData(data.Connection);

        // IDs containing "HP_NTW" are fixed after the first generation. All other devices have
        // their DeviceId regenerated on every update from current Vid, Pid, serial and charge-case
        // serial.
        if (!DeviceId.Contains("HP_NTW"))
        {
            DeviceId = IdGenerator.Generate(deviceInfo, peerDevices?.ChargeCase?.GenesSerialNumber);
        }

        if (string.IsNullOrEmpty(DeviceId) && logger.IsEnabled(LogLevel.Debug))
        {
            logger.LogDebug("IdGenerator returned an empty DeviceId for device with Vid: {Vid}, Pid: {Pid}, SerialNumber: {SerialNumber}, Connection type: {Connection}, Device Type: {DeviceType}", Vid, Pid, SerialNumber, data.Connection, data.DeviceType);
        }

        if (!string.IsNullOrEmpty(data.ParentBusDeviceId))
        {
            var parentDeviceInfo = new DeviceInfo
            {
                Vid = data.ParentVid,
                Pid = data.ParentPid,
                ConnectionType = data.ParentConnection,
                SerialNumber = data.ParentSerialNumber,
                DeviceType = data.DeviceType
            };

            ParentDeviceId = IdGenerator.Generate(parentDeviceInfo);
        }

        GetMulticomponentState(data);

        // WasActiveBeforeDetach is refreshed on every update, so Properties reports whether the
        // device was active the last time it was seen.
        WasActiveBeforeDetach = Active;

        RecoveryArchivePath = data.RecoveryArchivePath;

        if (DeviceId.Contains("HP_NTW") && State == DeviceState.Attached && string.IsNullOrWhiteSpace(FirmwareVersion))
        {
            logger.LogDebug("[{LogDeviceId:l}] Problematic TC10 discovered, restarting HPCC service", logDeviceId);
            subscription.Publish(new MtrServiceRestartRequested());
        }

        // The remaining steps, which read properties and settings, run only in Attached or Dfu
        // state. They also run in Detached state when all devices are included. Other states keep
        // the values read earlier.
        if (State is not (DeviceState.Attached or DeviceState.Dfu) &&
            !(includeAllDevices && State is DeviceState.Detached))
        {
            return;
        }

        // From here on, log lines use the persistent DeviceId instead of the random per-instance
        // GUID. This happens only when debug logging is enabled.
        if (logDeviceId != DeviceId && logger.IsEnabled(LogLevel.Debug))
        {
            logger.LogDebug(
                "[{LogDeviceId:l}] Switching log to persistent device id [{DeviceId}]",
                logDeviceId,
                DeviceId);

            logDeviceId = DeviceId;
        }

        logger.LogDebug(
            "[{LogDeviceId:l}] Read firmware version {FirmwareVersion} from device",
            logDeviceId,
            FirmwareVersion);

        // The "legacy32Lib" library cannot read settings in bulk.
        SupportsBulkSettingsReading = data.Library != "legacy32Lib";
        ManufacturerName = LoadTextProperty(DeviceProperty.DeviceManufacturerName);
        VersionNumber = LoadTextProperty(DeviceProperty.VersionNumberShort);
        BladeRunnerAddress = LoadTextProperty(DeviceProperty.BladeRunnerAddress);
        TattooSerialNumber = LoadTextProperty(DeviceProperty.SerialNumberTattoo);
        BuildCode = LoadTextProperty(DeviceProperty.BuildID);
        SetBladerunnerDfuProtocolType();
        SetColorCode();
        if (DeviceType == DeviceType.AUDIO_WIRELESS)
        {
            SetPrimaryAndPeerEarbudSide();
        }

        MacAddress = GetMacAddress(data.Connection);

        LensDeviceId = GetLensDeviceId();

        UpdatePeerDeviceState();

        IsAbleToBePrimaryForCallControl = data.IsAbleToBePrimaryForCallControl;

        HasChargeCase = data.HasChargeCase;

        DeviceEncryption = data.DeviceEncryption;
    }

    private void SetBladerunnerDfuProtocolType()
    {
        BladerunnerDfuProtocolType = GetSettingValueAsString(BladerunnerDfuProtocolTypeSettingName);

        logger.LogDebug(
            "[{LogDeviceId:l}] Read Bladerunner DFU protocol type {BladerunnerDfuProtocolType}",
            logDeviceId,
            BladerunnerDfuProtocolType);
    }

    private void SetColorCode()
    {
        // Only headsets, wireless audio and charge cases have a color code.
        if (DeviceType is not (DeviceType.HEADSET or DeviceType.AUDIO_WIRELESS or DeviceType.CHARGE_CASE))
        {
            return;
        }

        ColorCode = GetSettingValueAsString("Color Code");

        logger.LogDebug(
            "[{LogDeviceId:l}] Read color code {ColorCode}",
            logDeviceId,
            ColorCode);
    }

    private void SetPrimaryAndPeerEarbudSide()
    {
        var isPrimaryEarbudRightSide = GetEarbudPeerConnectionStatusValue("Right Earbud Peer Connection Status", EarbudSide.Right).IsPrimaryDevice;
        var isPrimaryEarbudLeftSide = GetEarbudPeerConnectionStatusValue("Left Earbud Peer Connection Status", EarbudSide.Left).IsPrimaryDevice;

        // A warning is logged when both earbuds or neither claim to be primary. In both cases the
        // right side wins only if it says it is primary, so "neither" ends as Left.
        if ((isPrimaryEarbudRightSide && isPrimaryEarbudLeftSide) ||
            (!isPrimaryEarbudRightSide && !isPrimaryEarbudLeftSide))
        {
            logger.LogWarning("[{LogDeviceId:l}] Both earbuds reported same primary device status: Right: {RightEarbudStatus}, Left: {LeftEarbudStatus}.",
                logDeviceId, isPrimaryEarbudRightSide, isPrimaryEarbudLeftSide);
        }

        PrimaryEarbudSide = isPrimaryEarbudRightSide ? EarbudSide.Right : EarbudSide.Left;

        if (peerDevices is not null)
        {
            // The peer earbud is always recorded as the side opposite the primary earbud.
            peerDevices = peerDevices with
            {
                EarbudSide = PrimaryEarbudSide == EarbudSide.Right
                    ? EarbudSide.Left
                    : EarbudSide.Right,
            };

            logger.LogDebug("[{LogDeviceId:l}] Peer earbud side set to {EarbudSide}",
                logDeviceId, peerDevices.EarbudSide);
        }

        logger.LogDebug("[{LogDeviceId:l}] Primary earbud side set to {PrimaryEarbudSide}",
            logDeviceId, PrimaryEarbudSide);
    }

    private async Task VerifyFirmwareVersionAsync()
    {
        var deviceComponents = FirmwareComponentsVersions;
        _ = FirmwareComponentsForMatching;

        // Pick setId if matched component is not found
        var matchedVersion = "";
        // Order of precedence: a cloud match first, then the component SetId, then a version
        // picked from the individual components.
        if (!string.IsNullOrWhiteSpace(deviceComponents.SetId))
        {
            matchedVersion = deviceComponents.SetId;
        }

        try
        {
            var resultFirmwareVersion = await new FuzzyCloudFirmwareMatcher(logger, graphQlQuery)
                .GetFirmwareVersionAsync(
                    LensProductId,
                    FirmwareComponentsForMatching,
                    FirmwareVersion,
                    deviceComponents,
                    cancellationTokenSource.Token);

            // The match result is recorded under the current DeviceId. The catalog task reads it
            // back when it publishes DeviceUpdatedFromProductCatalog.
            MatchedFirmwareDetails.AddOrUpdate(DeviceId,
                !string.IsNullOrEmpty(resultFirmwareVersion), (key,
                    oldValue) => !string.IsNullOrEmpty(resultFirmwareVersion));
            if (!string.IsNullOrEmpty(resultFirmwareVersion))
            {
                matchedVersion = resultFirmwareVersion;
            }
        }
        catch (Exception ex)
        {
            // A failed cloud query is logged and not rethrown. The fallbacks below still produce a
            // version.
            logger.LogError(ex, "Failed Matched Query for pid: {0}, checking setid or using Device Components", LensProductId);
        }

        if (string.IsNullOrWhiteSpace(matchedVersion))
        {
            matchedVersion = await GetFirmwareVersionFromComponentsAsync(deviceComponents, FirmwareVersion);
        }

        FirmwareVersion = matchedVersion;

        logger.LogDebug(
            "[{LogDeviceId:l}] Firmware version {FirmwareVersion}",
            logDeviceId,
            FirmwareVersion);

        // The resolved version is written back as the "Firmware Version" setting so later reads
        // see the same value.
        await settingsProvider.SetSettingAsync(
            new DeviceSettingRequestData
            {
                DeviceType = DeviceType,
                Path = PrimaryConnectionBusDeviceId,
                SettingName = "Firmware Version",
                SettingValue = FirmwareVersion,
            }, CancellationToken.None);
    }

    private async Task<string> GetFirmwareVersionFromComponentsAsync(
        FirmwareComponentsVersions components,
        string firmwareVersion)
    {
        return await Task.Run(() =>
        {
            // For speakers, the version reported by the device wins when it is not empty or zero.
            // For other devices, the first non-empty component is used, in this order: USB,
            // headset, base, Bluetooth.
            if (DeviceType is DeviceType.SPEAKER && !firmwareVersion.IsEmptyOrZero())
            {
                return firmwareVersion;
            }
            else if (!components.Usb.IsEmptyOrZero())
            {
                // The USB component is stored without dots. When it equals the dotted version with
                // dots removed (for example "123" and "1.2.3"), the dotted form is kept.
                if (components.Usb == firmwareVersion.Replace(".", ""))
                {
                    return firmwareVersion;
                }

                return components.Usb;
            }
            else if (!components.Headset.IsEmptyOrZero())
            {
                return components.Headset;
            }
            else if (!components.Base.IsEmptyOrZero())
            {
                return components.Base;
            }
            else if (!components.Bluetooth.IsEmptyOrZero())
            {
                return components.Bluetooth;
            }

            return firmwareVersion;
        });
    }

    private void GetMulticomponentState(DeviceNotificationData data)
    {
        if (data.DeviceType != DeviceType.AUDIO_WIRELESS)
        {
            return;
        }

        InitializeMultiComponentState(data);
    }

    private void UpdatePeerDeviceState()
    {
        if (peerDevices?.Earbud is not null)
        {
            // The peer earbud's state is the component state of the side that is not primary.
            peerDevices.Earbud.DeviceState = PrimaryEarbudSide == EarbudSide.Left
                ? MultiComponentState?.RightEarbud
                : MultiComponentState?.LeftEarbud;
        }
    }

    private void InitializeMultiComponentState(DeviceNotificationData data)
    {
        // State from the notification always replaces the current value, including a value set
        // from settings earlier.
        MultiComponentState = data.MultiComponentState;
        if (MultiComponentState != null)
        {
            return;
        }

        // DFU notifications over USB carry no component state, so both earbuds are assumed
        // attached.
        if (data.State == DeviceState.Dfu)
        {
            // We don't get MultiComponentState from USB DFU device notifications
            MultiComponentState = new MultiComponentState()
            {
                LeftEarbud = DeviceState.Attached,
                RightEarbud = DeviceState.Attached,
            };

            return;
        }

        // When the notification has no component state, it is read from the settings instead. A
        // missing setting leaves the state null.
        var deviceComponentStatus = GetSettingOrNull(DeviceComponentsStatusSettingName);
        _ = GetMulticomponentStateFromSetting(deviceComponentStatus);
    }

    private void GetDeviceType(DeviceNotificationData data)
    {
        DeviceType = data.DeviceType;
        // When the notification gives no type, the Custom2 property is tried as an enum name.
        if (DeviceType == DeviceType.Unknown &&
            Enum.TryParse(LoadTextProperty(DeviceProperty.Custom2), out DeviceType newType))
        {
            DeviceType = newType;
        }
    }

    private void GetPeerDeviceData(DeviceConnection deviceConnection)
    {
        // Peer serials exist only on wireless audio devices and headsets.
        if (DeviceType != DeviceType.AUDIO_WIRELESS && DeviceType != DeviceType.HEADSET)
        {
            return;
        }

        var rigthEarbudPeerSerialNumber = GetSettingValueAsString("Earbud Peer Serial Number");
        var rightEarbudPeerTattooSerialNumber = GetSettingValueAsString("Earbud Peer Tattoo Serial Number");
        var chargeCasePeerSerialNumber = GetSettingValueAsString("Charge Case Peer Serial Number");

        // Peers are recorded only when an earbud or charge-case peer serial exists. Otherwise any
        // earlier peer data is left as it was.
        if (string.IsNullOrWhiteSpace(rigthEarbudPeerSerialNumber) && string.IsNullOrWhiteSpace(chargeCasePeerSerialNumber))
        {
            return;
        }

        peerDevices = new PeerDevices
        {
            Earbud = !string.IsNullOrWhiteSpace(rigthEarbudPeerSerialNumber) ?
                new PeerDeviceData
                {
                    GenesSerialNumber = rigthEarbudPeerSerialNumber,
                    TattooSerialNumber = rightEarbudPeerTattooSerialNumber
                } : null,
            ChargeCase = !string.IsNullOrWhiteSpace(chargeCasePeerSerialNumber) ?
                new PeerDeviceData
                {
                    GenesSerialNumber = chargeCasePeerSerialNumber
                } : null
        };
    }

    private bool GetMulticomponentStateFromSetting(Setting? deviceComponentStatus)
    {
        if (deviceComponentStatus == null)
        {
            return false;
        }

        // Within the component status compound, index 0 is the charge case, 1 the left earbud and
        // 2 the right earbud. Both earbud states must parse. The charge case is optional.
        if (!Enum.TryParse(deviceComponentStatus?.ValueCompound?[LeftEarbudStateIndex].ValueEnum,
                out DeviceState left) ||
            !Enum.TryParse(deviceComponentStatus?.ValueCompound?[RightEarbudStateIndex].ValueEnum,
                out DeviceState right))
        {
            return false;
        }

        if (Enum.TryParse(deviceComponentStatus?.ValueCompound?[ChargeCaseStateIndex].ValueEnum,
                out DeviceState chargeCase))
        {
            // The charge-case state is stored on the peer record even when the earbud states turn
            // out to be unchanged.
            if (peerDevices?.ChargeCase is not null)
            {
                peerDevices.ChargeCase.DeviceState = chargeCase;
            }
        }

        var newMultiComponentState = new MultiComponentState
        {
            LeftEarbud = left,
            RightEarbud = right,
        };

        // This returns false when nothing changed, so callers raise Updated only on a real change.
        if (MultiComponentState == newMultiComponentState)
        {
            return false;
        }

        MultiComponentState = newMultiComponentState;

        return true;
    }

    private string LoadTextProperty(DeviceProperty deviceProperty)
    {
        try
        {
            // Property reads block on the async call. Any failure gives an empty string, so
            // callers never see an exception from a property read.
            return deviceOperations.GetPropertyAsync(
                PrimaryConnectionBusDeviceId,
                deviceProperty).ConfigureAwait(false).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            logger.LogError(
                ex,
                "[{LogDeviceId}] Failed to load property {Property}",
                logDeviceId,
                deviceProperty);

            return string.Empty;
        }
    }

    private string GetLensProductId(DeviceConnection deviceConnection, DeviceEncryption deviceEncryption, DeviceType deviceType)
    {
        // Devices on an IP link always use the TC10 product ID.
        if (deviceConnection == DeviceConnection.Ip)
        {
            return TC10DevicePid;
        }

        // Devices reported as unencrypted get a distinct product ID so catalog lookups can tell
        // them apart.
        var encSuffix = deviceEncryption == DeviceEncryption.NotEncrypted ? "-unencrypted" : string.Empty;

        // G6-H device workaround: FW reports the wrong PID for this variant. Can be removed once the FW PID map includes the correct PID.
        if (SystemName == "IXVEVO Thunderbolt 4 Ultra 280W G6 Dock" && Pid == 0x3B7)
        {
            logger.LogInformation("G6 H device variant 280 detected. Overriding LensProductId from 03B7 to 13B7 due to future FW PID mapping");
            return 0x13B7.ToHexString() + encSuffix;
        }

        // HAC receiver has static PID, but unique product name.
        // Here, use product name as LensProductId.
        if (deviceType == DeviceType.ComputerCameraReceiver)
        {
            // For ComputerCameraReceiver, ProductName is used as the ID, so it depends on
            // ProductName already being set.
            return $"{ProductName}{encSuffix}";
        }

        return Pid.ToHexString() + encSuffix;
    }

    public void InitializePersistentIdentity(IDevice? historicalDevice, DeviceConnection connection)
    {
        // With no history, the MAC is read live, with retries, before the identity is set.
        if (historicalDevice?.Properties is null)
        {
            InitializeMacAddressWithRetries(connection);
            return;
        }

        // A remembered LensDeviceId is preferred. Failing that, a remembered MAC is used to derive
        // one.
        if (!string.IsNullOrWhiteSpace(historicalDevice?.Properties?.LensDeviceId))
        {
            LensDeviceId = historicalDevice.Properties.LensDeviceId;
        }
        else if (!string.IsNullOrWhiteSpace(historicalDevice?.Properties?.MacAddress))
        {
            MacAddress = historicalDevice.Properties.MacAddress;
        }

        InitializeLensDeviceId();
    }

    private void InitializeMacAddressWithRetries(DeviceConnection deviceConnection)
    {
        // The retry loop is skipped when the link cannot yield a MAC, retries are disabled (zero
        // or negative), or an identity is already known. In those cases the identity is set at
        // once from what is available.
        if (!CanGetMacAddress(deviceConnection) || lensDeviceIdRetryMax <= 0 ||
            !string.IsNullOrWhiteSpace(MacAddress) || !string.IsNullOrWhiteSpace(LensDeviceId))
        {
            InitializeLensDeviceId();
            return;
        }

        MacAddress = GetMacAddress(deviceConnection);

        // The retries run in the background so Attach does not block. The identity is finalised,
        // and Updated raised, only after the retries end, whether or not a MAC was found.
        Task.Run(async () =>
        {
            for (var retryCount = 0; retryCount < lensDeviceIdRetryMax && string.IsNullOrWhiteSpace(MacAddress); retryCount++)
            {
                // Exponential backoff: the delay is 2^retry times the initial delay. With an
                // initial delay of 500 ms and a maximum of 4, the waits are 500, 1000, 2000 and
                // 4000 ms. The loop stops as soon as a MAC address is read.
                await Task.Delay((int)Math.Pow(2, retryCount) * lensDeviceIdRetryInitialDelayMs);
                MacAddress = GetMacAddress(deviceConnection);
            }

            InitializeLensDeviceId();
            Updated?.Invoke(this);
        });
    }

    private bool IsProcessableState()
    {
        return State is DeviceState.NotActivated or DeviceState.Attached;
    }

    // Mac address grab for audio is wrong using the mac, so pid is then used.
    // Other devices are paired by pid. PBKQTC118 PBKQTC119
    private static bool CanGetMacAddress(DeviceConnection deviceConnection)
    {
        // Only IP and USB links are used to read a MAC. Bluetooth links return an empty string and
        // fall back to the serial number for identity.
        return deviceConnection == DeviceConnection.Ip || deviceConnection == DeviceConnection.Usb;
    }

    private string GetMacAddress(DeviceConnection deviceConnection)
    {
        if (!CanGetMacAddress(deviceConnection))
        {
            return string.Empty;
        }

        // The MAC is only read in NotActivated or Attached state. In any other state an empty
        // string is returned, which keeps the retry loop going.
        if (!IsProcessableState())
        {
            return string.Empty;
        }

        if (deviceConnection == DeviceConnection.Ip)
        {
            // https://stackoverflow.com/questions/6265173/how-to-check-for-null-strings-in-c
            var mac = GetSettingOrNull(DevicePropertyNames.MacAddressPropName)?.Value?.ToString();
            var value = !string.IsNullOrEmpty(mac)
                ? mac
                : string.Empty;

            logger.LogDebug("[{LogDeviceId:l}] Read {PropertyName} ({MacAddress}) for {Device}",
                logDeviceId,
                DevicePropertyNames.MacAddressPropName,
                value,
                ProductName);

            return value;
        }

        // The main MAC setting takes precedence over the Bluetooth-derived value.
        var mainMac = GetSettingOrNull(
            DevicePropertyNames.MainMacAddressName)?.Value?.ToString();

        if (!string.IsNullOrEmpty(mainMac))
        {
            logger.LogDebug("[{LogDeviceId:l}] Read {PropertyName} ({MainMacAddress}) for {Device}",
                logDeviceId,
                DevicePropertyNames.MainMacAddressName,
                mainMac,
                ProductName);
            return mainMac;
        }

        if (deviceConnection == DeviceConnection.Usb)
        {
            var btMac = GetSettingOrNull(
                DevicePropertyNames.BluetoothMacAddressName)?.Value?.ToString();
            if (!string.IsNullOrEmpty(btMac))
            {
                // Over USB, only the Bluetooth MAC may be available. The device MAC is taken to be
                // that value minus one. For example, a Bluetooth MAC ending in 3F gives one ending
                // in 3E.
                var adjustedMac = MacAddressHelpers.SubtractOneFromMacAddress(btMac);

                logger.LogDebug(
                    "[{LogDeviceId:l}] Read {PropertyName} setting ({BtMacAddress} - 1) and set the derrived Mac address {MacAddress} for {Device}",
                    logDeviceId,
                    DevicePropertyNames.BluetoothMacAddressName,
                    btMac,
                    adjustedMac,
                    ProductName);

                return adjustedMac;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Gets the identity of the device that can be safely persisted between device restarts.
    ///
    /// Identity of audio accessories (Headsets, Earbuds, etc.) can be derived from the Mac address.
    /// The Genes Serial Number is non static on those devices, as it also identifies the contained firmware, which changes between firmware updates, etc.
    /// Identity of other devices (Webcams, Speakerphones, Soundbars, etc.) can be derived from the device Genes Serial Number.
    /// </summary>
    private string GetLensDeviceId()
    {
        // A provisioning ID read from a dock wins over any derived identity, but only while no
        // LensDeviceId has been assigned yet.
        if (string.IsNullOrWhiteSpace(LensDeviceId) && !string.IsNullOrWhiteSpace(provisioningDeviceId))
        {
            return provisioningDeviceId;
        }

        // Identity can't be set to a default value until the device state is initialized and a connection is established.
        if (string.IsNullOrWhiteSpace(LensDeviceId) && identityInitialized)
        {
            // Colons are stripped from the MAC, so "AA:BB:CC:DD:EE:FF" becomes "AABBCCDDEEFF".
            // Without a MAC, the serial number is used.
            return !string.IsNullOrEmpty(MacAddress) ? MacAddress.Replace(":", "") : SerialNumber;
        }

        // Once set, LensDeviceId is never recomputed here. This keeps it stable across updates.
        return LensDeviceId;
    }

    private void InitializeLensDeviceId()
    {
        // The flag must be set before GetLensDeviceId is called, or the default identity would
        // never be produced.
        identityInitialized = true;
        LensDeviceId = GetLensDeviceId();
    }

    private void AdjustPidForDfu(DeviceNotificationData data)
    {
        // Bladerunner4 notifications carry a product ID one above the device's normal one, so it
        // is lowered to keep Pid stable across firmware-update mode. For example, a notification
        // with 0x0A11 stores 0x0A10.
        Pid = data.DfuProtocol == DeviceDfuProtocol.Bladerunner4
            ? data.Pid - 1
            : data.Pid;
    }

    private async Task<Setting?> GetSettingOrNullAsync(
        string settingName,
        CancellationToken cancellationToken)
    {
        // Settings that once threw SettingNotSupportedException are cached as unsupported and
        // never requested again for this instance. The lock is needed because the catalog task and
        // notification handlers read settings at the same time.
        lock (unsupportedSettingsLock)
        {
            // do not attempt get unsupported settings
            if (unsupportedSettings.Contains(settingName))
            {
                return null;
            }
        }

        try
        {
            var setting = await GetSettingAsync(settingName, cancellationToken);

            logger.LogDebug(
                "[{LogDeviceId:l}] Read {SettingName} setting value of {Value}",
                logDeviceId,
                settingName,
                setting.ToString());

            return setting;
        }
        catch (SettingNotSupportedException)
        {
            lock (unsupportedSettingsLock)
            {
                unsupportedSettings.Add(settingName);
            }

            logger.LogDebug("[{LogDeviceId:l}] Setting {SettingName} not supported", logDeviceId, settingName);

            return null;
        }
        catch (Exception ex)
        {
            logger.LogError(
                ex,
                "[{LogDeviceId:l}] Failed to read {SettingName} setting",
                logDeviceId,
                settingName);

            return null;
        }
    }

    private async Task<string> GetSettingValueAsStringAsync(
        string settingName,
        CancellationToken cancellationToken)
    {
        var setting = await GetSettingOrNullAsync(settingName, cancellationToken);

        // ValueString wins. A missing setting yields an empty string, never null.
        return setting?.ValueString ?? setting?.Value?.ToString() ?? string.Empty;
    }

    private Setting? GetSettingOrNull(string settingName)
    {
        // This blocks on the async read. It is used by the synchronous notification paths.
        return GetSettingOrNullAsync(settingName, CancellationToken.None)
            .GetAwaiter()
            .GetResult();
    }

    private string GetSettingValueAsString(string settingName)
    {
        return GetSettingValueAsStringAsync(settingName, CancellationToken.None)
            .GetAwaiter()
            .GetResult();
    }

    private EarbudPeerConnectionStatus GetEarbudPeerConnectionStatusValue(string settingName, EarbudSide side)
    {
        var value = GetSettingOrNull(settingName);

        // A missing or empty compound, or one without both named fields, gives a non-primary
        // status for the given side.
        if (value?.ValueCompound == null || value.ValueCompound.Count == 0)
        {
            return new EarbudPeerConnectionStatus
            {
                IsPrimaryDevice = false,
                Status = string.Empty,
                EarbudSide = side,
            };
        }

        var primaryDevice = value.ValueCompound.FirstOrDefault(value => value.Name == PrimaryDevicePropertyName);
        var peerConnectionStatus = value.ValueCompound.FirstOrDefault(value => value.Name == StatusPropertyName);

        if (primaryDevice is not null && peerConnectionStatus is not null)
        {
            var isPrimaryDevice = primaryDevice.ValueBool ?? default;

            return new EarbudPeerConnectionStatus
            {
                IsPrimaryDevice = isPrimaryDevice,
                Status = peerConnectionStatus.ValueEnum ?? "",
                EarbudSide = side,
            };
        }

        return new EarbudPeerConnectionStatus
        {
            IsPrimaryDevice = false,
            Status = string.Empty,
            EarbudSide = side,
        };
    }

    private string GetConnectionProtocol(DeviceNotificationData data)
    {
        string connectionProtocol;

        if (data.Connection == DeviceConnection.Bluetooth)
        {
            connectionProtocol = "Bluetooth";
        }
        else if (data.Connection == DeviceConnection.Ip)
        {
            connectionProtocol = "IP";
        }
        else if (data.BusDeviceId.StartsWith(AuthPathIdentifier))
        {
            // For ThirdPartyCameraDriver
            connectionProtocol = "auth";
        }
        else
        {
            connectionProtocol = "USB";
        }

        return connectionProtocol;
    }

    private void AddConnection(DeviceNotificationData data)
    {
        string connectionProtocol = GetConnectionProtocol(data);

        if (!string.IsNullOrEmpty(connectionProtocol))
        {
            logger.LogDebug(
                "[{LogDeviceId:l}] Adding {Type} connection of {BusDeviceId}",
                logDeviceId,
                connectionProtocol,
                data.BusDeviceId);

            Connections[connectionProtocol] = new Connection(data);

            UpdateConnectionProperties();
        }

        // ParentDeviceId is only derived the first time a parent is seen. Later notifications with
        // a different parent do not replace it until RemoveConnection clears it.
        if (!string.IsNullOrEmpty(data.ParentBusDeviceId) && string.IsNullOrEmpty(ParentDeviceId))
        {
            parentBusDeviceId = data.ParentBusDeviceId;
            ParentDeviceId = IdGenerator.Generate(new DeviceInfo
            {
                Vid = data.ParentVid,
                Pid = data.ParentPid,
                ConnectionType = data.ParentConnection,
                SerialNumber = data.ParentSerialNumber,
                DeviceType = data.DeviceType
            });
        }

        // This flag is sticky while connections are added. Once any link reports call-control
        // capability it stays true. Only RemoveConnection clears it, and only when no USB link is
        // left.
        IsAbleToBePrimaryForCallControl = data.IsAbleToBePrimaryForCallControl || IsAbleToBePrimaryForCallControl;

        // GetConnectionProtocol always returns a non-empty name, so the connection above is always
        // added and connectionDetails has at least one entry here. The first entry in dictionary
        // order decides the third-party flag.
        isThirdPartyDevice = connectionDetails[0].HandledBy == "ThirdPartyCameraDriver" || connectionDetails[0].HandledBy == "Unknown";

        LogConnectionStatus();
    }

    private void UpdateConnection(DeviceNotificationData data)
    {
        try
        {
            var busDeviceIdKey =
                Connections.FirstOrDefault(c => c.Value.BusDeviceId == data.BusDeviceId).Key;

            // An existing bus ID is replaced in place. An unknown bus ID is only added when its
            // protocol slot is free, so an update never pushes out a live connection of the same
            // kind.
            if (!string.IsNullOrEmpty(busDeviceIdKey))
            {
                logger.LogDebug(
                    "[{LogDeviceId:l}] Updating {Type} connection of {BusDeviceId}",
                    logDeviceId,
                    busDeviceIdKey,
                    data.BusDeviceId);

                // Connection updates are propagated as we need to keep the state of the connections up to date
                // when they are updated for example when the MTR bus device id is updated
                Connections[busDeviceIdKey] = new Connection(data);
                UpdateConnectionProperties();

                IsAbleToBePrimaryForCallControl = data.IsAbleToBePrimaryForCallControl || IsAbleToBePrimaryForCallControl;

                isThirdPartyDevice = connectionDetails[0].HandledBy == "ThirdPartyCameraDriver" || connectionDetails[0].HandledBy == "Unknown";

                LogConnectionStatus();
            }
            else
            {
                var connectionProtocol = GetConnectionProtocol(data);

                if (!string.IsNullOrEmpty(connectionProtocol) && !Connections.ContainsKey(connectionProtocol))
                {
                    AddConnection(data);
                }
            }
        }
        catch (Exception exception)
        {
            logger.LogError(
                exception,
                "[{LogDeviceId:l}] Failed to update connection of {BusDeviceId}",
                logDeviceId,
                data.BusDeviceId);
        }
    }

    private void RemoveConnection(DeviceNotificationData data)
    {
        // No key is found for a bus ID that this device does not hold, and nothing is removed.
        var key = Connections.FirstOrDefault(c => c.Value.BusDeviceId == data.BusDeviceId).Key;
        if (key is not null && Connections.TryRemove(key, out Connection? connection))
        {
            logger.LogDebug(
                "[{LogDeviceId:l}] Removed {BusDeviceId} connection of {Device}",
                logDeviceId,
                connection.BusDeviceId,
                ProductName);

            UpdateConnectionProperties();
        }

        // Without USB, the device cannot act as primary for call control, and any parent link is
        // dropped.
        if (!Connections.ContainsKey("USB"))
        {
            IsAbleToBePrimaryForCallControl = false;

            if (!string.IsNullOrEmpty(data.ParentBusDeviceId))
            {
                ParentDeviceId = string.Empty;
                parentBusDeviceId = string.Empty;
            }
        }

        // Once the last connection is gone, the state falls back to Unknown.
        if (Connections.IsEmpty)
        {
            State = DeviceState.Unknown;
        }

        LogConnectionStatus();
    }

    private Connection? primaryConnection;

    private void UpdateConnectionProperties()
    {
        // The primary connection is chosen in this order: Bluetooth, then USB, then any remaining
        // connection. All settings reads and writes, properties and event matching go through this
        // connection's bus ID. Changing the order changes which link the device is driven over.
        primaryConnection =
            Connections.TryGetValue("Bluetooth", out var b) ? b :
            Connections.TryGetValue("USB", out var u) ? u :
            !Connections.IsEmpty ? Connections.First().Value : null;

        // The list is rebuilt as an immutable snapshot, so readers of Properties never see it
        // change while it is being enumerated.
        connectionDetails = Connections.Select(c => new ConnectionDetails { Type = c.Value.Type, HandledBy = c.Value.HandledBy }).ToArray().ToImmutableList();

        if (primaryConnection is not null)
        {
            // Pid always follows the primary connection. Adding a Bluetooth link can therefore
            // replace a Pid taken from USB.
            Pid = primaryConnection.Pid;
        }
    }

    private void LogConnectionStatus()
    {
        // The connection list is only built when debug output is enabled.
        if (!logger.IsEnabled(LogLevel.Debug))
        {
            return;
        }
        var connections = string.Join(
            ", ",
            Connections.Select(c => $"{c.Key}: {c.Value}"));

        logger.LogDebug(
            "[{LogDeviceId:l}] Connections: {Connections}",
            logDeviceId,
            connections);
    }

    public async Task SetAsPrimaryCallControlDeviceAsync(CancellationToken cancellationToken)
    {
        await deviceOperations.SendCallControlRequestSetPrimaryDeviceAsync(PrimaryConnectionBusDeviceId, cancellationToken);
    }

    public async Task ModifySettingPossibleValuesAsync(string settingName, List<string> possibleValues, CancellationToken cancellationToken)
    {
        await settingsProvider.UpdatePossibleValuesAsync(DeviceId, settingName, possibleValues, cancellationToken);
    }

    public async Task UpdateStatusesForDisablingSettingsAsync(HashSet<SettingStatus> statuses)
    {
        await settingsProvider.UpdateStatusesForDisablingSettingsAsync(statuses);
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    private void Dispose(bool disposing)
    {
        if (disposed)
        {
            return;
        }

        if (disposing)
        {
            // The token is cancelled before being disposed, so background tasks using it stop
            // reading settings. After disposal, no notifications reach this instance.
            cancellationTokenSource?.Cancel();
            cancellationTokenSource?.Dispose();
            
            deviceEnumeration.Attached -= OnAttached;
            deviceEnumeration.Detached -= OnDetached;
            deviceEvents.Updated -= OnUpdated;
            deviceEvents.SystemEvent -= OnDeviceSystemEvent;
            deviceEvents.DeviceManagedDFUStatusChanged -= OnDFUStatusChanged;
            settingsProvider.SettingChanged -= OnSettingChanged;
            settingsProvider.Dispose();
        }

        disposed = true;
    }

    /// <summary>
    /// Builds the historical record from a current Properties snapshot.
    /// </summary>
    public IDevice Historicize() => new HistoricalDevice(Properties, includeAllDevices);
}
