using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LensControlService.CloudConnectivity.GraphQl;
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Configuration;
using LensControlService.Devices.Device;
using LensControlService.Devices.Device.Certificates;
using LensControlService.Events;
using LensControlService.Interfaces.ClientContext;
using LensControlService.Interfaces.Configuration;
using LensControlService.ValnenexDeviceApi;
using LensControlService.Utilities;
using LensControlService.Utilities.Logging;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LensControlService.Devices;

internal sealed class DevicesRepository : IDevicesRepository
{
    /// <summary>
    /// Disposed.
    /// </summary>
    private bool isDisposed;

    /// <summary>
    /// Logger.
    /// </summary>
    private readonly ILogger<DevicesRepository> logger;

    /// <summary>
    /// The logger factory.
    /// </summary>
    private readonly ILoggerFactory loggerFactory;

    /// <summary>
    /// This signals to all service-level requests that shutdown has happened.
    /// </summary>
    private readonly CancellationTokenSource gracefulShutdown = new();

    /// <summary>
    /// The GraphQL query.
    /// </summary>
    private readonly IGraphQlQuery graphQlQuery;

    /// <summary>
    /// The device enumeration library.
    /// </summary>
    private readonly IDeviceEnumeration deviceEnumeration;

    /// <summary>
    /// The device operations library.
    /// </summary>
    private readonly IDeviceOperations deviceOperations;

    /// <summary>
    /// The device certificates utilities.
    /// </summary>
    private readonly ICertificatesUtilities certificatesUtilities;

    /// <summary>
    /// The device events library.
    /// </summary>
    private readonly IDeviceEvents deviceEvents;

    /// <summary>
    /// The subscription to events.
    /// </summary>
    private readonly ISubscription subscription;

    /// <summary>
    /// The client context provider.
    /// </summary>
    private readonly IClientContextProvider clientContextProvider;

    /// <summary>
    /// The hardware product data provider used to determine locally configured capabilities and peripherals.
    /// </summary>
    private readonly IHardwareProductDataProvider hardwareProductDataProvider;

    /// <summary>
    /// The local device ID options.
    /// </summary>
    private readonly IOptions<LensDeviceIdOptions> lensDeviceIdOptions;

    /// <summary>
    /// Holds the inactive devices list
    /// </summary>
    private readonly ConcurrentDictionary<string, IAttachedDevice> intermittentIdToInactiveDevice = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Holds the active devices list
    /// </summary>
    private readonly ConcurrentDictionary<string, IAttachedDevice> idToActiveDevice = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Holds the historical devices list
    /// </summary>
    private readonly ConcurrentDictionary<string, IDevice> idToHistoricalDevice = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The service provider used for creating attached devices
    /// </summary>
    private readonly IServiceProvider serviceProvider;

    /// <summary>
    /// The device database used for saving and loading devices.
    /// </summary>
    private readonly IDevicesDatabase deviceDatabase;

    /// <summary>
    /// Indicates whether or not devices have been enumerated.
    /// </summary>
    private bool devicesEnumerated;

    /// <summary>
    /// The task that runs once, loading historical devices from the database.
    /// </summary>
    /// <remarks>
    /// This task is started in the constructor, it must be awaited before accesing historical
    /// devices in order to ensure that historical devices are loaded.
    /// </remarks>
    private readonly Task loadHistoricalDevicesTask;

    /// <summary>
    /// Initializes a new instance of the <see cref="DevicesRepository"/> class.
    /// </summary>
    public DevicesRepository(
        ILoggerFactory loggerFactory,
        IOptions<ConstantsOptions> constantsOptions,
        IOptions<LensDeviceIdOptions> lensDeviceIdOptions,
        IGraphQlQuery graphQlQuery,
        IDeviceEnumeration deviceEnumeration,
        IDeviceEvents deviceEvents,
        IDeviceOperations deviceOperations,
        IBus eventBus,
        ICertificatesUtilities certificatesUtilities,
        IClientContextProvider clientContextProvider,
        IHardwareProductDataProvider hardwareProductDataProvider,
        IServiceProvider serviceProvider,
        IDevicesDatabase deviceDatabase)
    {
        logger = loggerFactory.CreateLogger<DevicesRepository>();
        this.loggerFactory = loggerFactory;
        this.graphQlQuery = graphQlQuery;
        this.deviceEnumeration = deviceEnumeration;
        this.deviceOperations = deviceOperations;
        this.certificatesUtilities = certificatesUtilities;
        this.deviceEvents = deviceEvents;
        this.clientContextProvider = clientContextProvider;
        this.lensDeviceIdOptions = lensDeviceIdOptions;
        this.hardwareProductDataProvider = hardwareProductDataProvider;
        this.serviceProvider = serviceProvider;
        this.deviceDatabase = deviceDatabase;

        // Handlers are attached before the historical load starts and before subscription is
        // assigned; an event raised at once would reach CreateDevice with subscription still null.
        deviceEnumeration.Enumerated += HandleDevicesEnumerated;
        deviceEnumeration.Attached += HandleDeviceAttached;
        deviceEnumeration.Detached += HandleDeviceDetached;

        // Load historical devices as soon as repository is constructed
        loadHistoricalDevicesTask = LoadHistoricalDevicesAsync(gracefulShutdown.Token);

        subscription = eventBus.Subscribe("DevicesRepository");
    }

    /// <summary>
    /// Emitted when the device enumerated is finished.
    /// </summary>
    public event Action<IEnumerable<IAttachedDevice>>? DevicesEnumerated;

    /// <summary>
    /// Emitted when a device is attached.
    /// </summary>
    public event Action<IAttachedDevice>? DeviceAttached;

    /// <summary>
    /// Emitted when a device detached.
    /// </summary>
    public event Action<IAttachedDevice>? DeviceDetached;

    /// <summary>
    /// Emitted when an updated occured.
    /// </summary>
    public event Action<IAttachedDevice>? DeviceUpdated;

    /// <summary>
    /// Emitted when DFU becomes available or unavailable.
    /// </summary>
    public event Action<IAttachedDevice, DeviceManagedDFUStatus>? DeviceManagedDfuStatusChanged;

    /// <summary>
    /// Emitted when a historical device is removed.
    /// </summary>
    public event Action<IDevice>? HistoricalDeviceRemoved;

    /// <summary>
    /// Emitted when a setting changed in a device.
    /// </summary>
    public event Action<IAttachedDevice, Setting>? DeviceSettingChanged;

    /// <summary>
    /// Dispose.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Dispose.
    /// </summary>
    /// <param name="disposing">Disposing.</param>
    private void Dispose(bool disposing)
    {
        if (isDisposed)
        {
            return;
        }

        // Set before cleanup, so a second Dispose call returns at once even if cleanup threw.
        isDisposed = true;

        if (disposing)
        {
            // Cancelling stops a historical load still in progress before the token source is
            // disposed.
            gracefulShutdown.Cancel();
            gracefulShutdown.Dispose();

            // Devices are disposed while still subscribed and still in the maps, so any events
            // they raise during disposal still reach the handlers.
            foreach (IAttachedDevice device in GetAttachedDevices())
            {
                device.Dispose();
            }

            foreach (IAttachedDevice device in intermittentIdToInactiveDevice.Values)
            {
                device.Dispose();
            }

            deviceEnumeration.Enumerated -= HandleDevicesEnumerated;
            deviceEnumeration.Attached -= HandleDeviceAttached;
            deviceEnumeration.Detached -= HandleDeviceDetached;
            // The null-conditional is a guard only: the constructor always assigns subscription.
            subscription?.Dispose();

            if (logger.IsEnabled(LogLevel.Trace))
            {
                logger.LogDebug("DevicesRepository disposed");
            }
        }
    }

    /// <summary>
    /// Gets a device with the specified ID.
    /// </summary>
    /// <param name="deviceId">Device ID.</param>
    /// <returns>A device.</returns>
    public IAttachedDevice GetAttachedDevice(string deviceId)
    {
        // Only active devices are found; a device still starting up or in history throws
        // ArgumentException.
        if (!idToActiveDevice.TryGetValue(deviceId, out IAttachedDevice? device))
        {
            throw new ArgumentException("Device does not exist");
        }

        return device;
    }

    /// <summary>
    /// Gets all historical devices.
    /// </summary>
    /// <returns>A historical device.</returns>
    public IEnumerable<IDevice> GetHistoricalDevices()
    {
        return idToHistoricalDevice.Values;
    }

    /// <summary>
    /// Gets all attached devices.
    /// </summary>
    /// <returns>A list of attached devices.</returns>
    public IEnumerable<IAttachedDevice> GetAttachedDevices() => idToActiveDevice.Values;

    /// <summary>
    /// Gets collected properties of all attached and historical devices.
    /// </summary>
    /// <returns>A list of device properties.</returns>
    public async Task<IImmutableList<DeviceData>> GetAllDevicesPropertiesAsync(CancellationToken gracefulShutdownToken)
    {
        // Historical devices load in the background from the constructor; awaiting here means the
        // union never misses entries still loading. If loading failed, this rethrows that error.
        await loadHistoricalDevicesTask;
        // Union removes only references that are the same object, so an active device and a
        // historical record with the same ID both appear in the result.
        return idToHistoricalDevice.Values.Union(idToActiveDevice.Values).Select(d => d.Properties).ToImmutableList();
    }

    /// <summary>
    /// Loads historical devices from file asynchronously during initialization.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    private async Task LoadHistoricalDevicesAsync(CancellationToken cancellationToken)
    {
        using PerformanceLogger perfLogger =
            new(
                logger: logger,
                methodName: "LoadHistoricalDevicesAsync");

        try
        {
            logger.LogDebug("Loading historical devices");

            // Call helper to load the database
            var historicalDevices = await deviceDatabase.LoadHistoricalDevicesAsync(cancellationToken);

            // An empty or missing load leaves the history empty and is not an error, so the task
            // still completes successfully.
            if (historicalDevices == null || historicalDevices.Count == 0)
            {
                logger.LogWarning("No historical devices loaded");
                return;
            }

            // Entries are added in parallel into a concurrent dictionary; a later duplicate
            // DeviceId overwrites an earlier one, in no fixed order.
            Parallel.ForEach(historicalDevices, new ParallelOptions { CancellationToken = cancellationToken }, deviceProperties =>
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (deviceProperties == null || string.IsNullOrEmpty(deviceProperties.DeviceId))
                {
                    logger.LogWarning("Invalid device properties encountered, skipping");
                    return;
                }

                // The flag is whether all devices are included, as AttachedDevice.Historicize passes it.
                var device = new HistoricalDevice(deviceProperties, clientContextProvider.IncludeAllDevices);
                idToHistoricalDevice[device.DeviceId] = device;
            });

            logger.LogDebug("{DevicesCount} historical devices successfully loaded into memory", historicalDevices.Count);
        }
        catch (OperationCanceledException)
        {
            logger.LogInformation("Loading historical devices was cancelled");
        }
        catch (Exception e)
        {
            logger.LogError(e, "An error occurred while loading historical devices");
            // Rethrown, so the load task faults and every later await of it rethrows this error.
            throw;
        }
    }

    /// <summary>
    /// Request to save the device to the database
    /// </summary>
    internal async void RequestSaveToDatabase()
    {
        try
        {
            var devices = await GetAllDevicesPropertiesAsync(CancellationToken.None);
            await deviceDatabase.SaveDevicesToDatabaseAsync(devices, CancellationToken.None);
        }
        catch (Exception e)
        {
            logger.LogError(e, "Failed to save all devices to database");
        }
    }

    /// <summary>
    /// Request to save the device to the database for a specific device ID
    /// </summary>
    internal async void RequestSaveToDatabase(string deviceId)
    {
        // An empty ID skips the save entirely, including the full-list part.
        if (string.IsNullOrEmpty(deviceId))
        {
            return;
        }
        try
        {
            var devices = await GetAllDevicesPropertiesAsync(CancellationToken.None);
            await deviceDatabase.SaveDeviceToDatabaseAsync(devices, deviceId, CancellationToken.None);
        }
        catch (Exception e)
        {
            logger.LogError(e, "Failed to save device {DeviceId} to database", deviceId);
        }
    }

    /// <summary>
    /// Handles device enumerated notification.
    /// </summary>
    /// <param name="devices">List of attached devices.</param>
    private void HandleDevicesEnumerated(IEnumerable<DeviceNotificationData> devices)
    {
        using var performanceLogger = new PerformanceLogger(logger: logger, methodName: "HandleDevicesEnumerated");

        // CreateDevice runs concurrently for each enumerated device, so everything it touches (the
        // dictionaries and the handlers it may raise) must tolerate parallel calls.
        Parallel.ForEach(devices, d =>
        {
            logger.LogDebug("Device {DeviceName} enumerated in {DeviceState} state", d.Name, d.State);
            CreateDevice(d);
        });

        // With no active device yet, the full save is skipped so an empty enumeration does not
        // rewrite the store.
        if (!idToActiveDevice.IsEmpty)
        {
            RequestSaveToDatabase();
        }

        DevicesEnumerated?.Invoke(GetAttachedDevices());

        // Set only after the enumeration event has fired, so activations still in progress during
        // the batch do not also raise DeviceAttached.
        devicesEnumerated = true;
    }

    /// <summary>
    /// Handles device attached notification.
    /// </summary>
    /// <param name="data">The device notification data.</param>
    /// <returns>True.</returns>
    private bool HandleDeviceAttached(DeviceNotificationData data)
    {
        using var performanceLogger = new PerformanceLogger(
                logger: logger,
                methodName: "HandleDeviceAttached for {DeviceName}",
                data.Name);

        logger.LogDebug("Device {DeviceName} attached in {DeviceState} state", data.Name, data.State);
        // Notices without a bus ID are acknowledged but create no device; the true return value
        // does not depend on the outcome.
        if (data.BusDeviceId is null)
        {
            return true;
        }

        CreateDevice(data);

        return true;
    }

    /// <summary>
    /// Handles device detached notification.
    /// </summary>
    /// <param name="data">The device notification data.</param>
    /// <returns>True.</returns>
    private bool HandleDeviceDetached(DeviceNotificationData data)
    {
        using var performanceLogger = new PerformanceLogger(
                logger: logger,
                methodName: "HandleDeviceDetached for {DeviceName}",
                data.Name);

        // Detach notices from enumeration are only logged; actual removal happens when the device
        // raises its own Detached event, handled by the device overload.
        logger.LogDebug("Detached device {DeviceName} that does not exist", data.Name);

        return true;
    }

    /// <summary>
    /// Handles detach by fully disposing and removing the device.
    /// </summary>
    /// <param name="device">The device to be operated on.</param>
    public void FinalizeDetachDevice(IAttachedDevice device)
    {
        using var performanceLogger = new PerformanceLogger(
                logger: logger,
                methodName: "FinalizeDetachDevice for {ProductName}",
                device.ProductName);

        // Must unsubscribe and dispose before historicizing, so that no more events from this
        // device reach the repository; Historicize is then called on the disposed device.
        UnsubscribeAndRemoveDevice(device);

        HistoricizeDevice(device);

        // Remove historical devices with the same serial number
        if (device != null && AnyActiveDevicesWithSerialNumber(device))
        {
            RemoveHistoricalDevices(device);
        }

        RequestSaveToDatabase();
        if (device != null)
        {
            DeviceDetached?.Invoke(device);
        }
    }

    /// <summary>
    /// Handles the device activated notification
    /// </summary>
    /// <param name="device">The device attaching.</param>
    private void HandleDeviceActivated(IAttachedDevice device)
    {
        using var performanceLogger = new PerformanceLogger(
                logger: logger,
                methodName: "HandleDeviceActivated for {ProductName}",
                device.ProductName);

        logger.LogDebug("Device {ProductName} activated in {DeviceState} state", device.ProductName, device.State);

        // The device becomes active only here, not when created; GetAttachedDevices and
        // AnyActiveDevicesWithSerialNumber only see devices that have reached this point.
        idToActiveDevice[device.DeviceId] = device;

        intermittentIdToInactiveDevice.Remove(device.IntermittentDeviceId, out _);

        // Remove from historical devices since a device with the same serial number has just
        // been detected, we need to do it before RequestSaveToDatabase() is called so the
        // saved list is correct
        RemoveHistoricalDevices(device);

        // During the initial enumeration, per-device saves and DeviceAttached are skipped;
        // HandleDevicesEnumerated instead saves once and raises DevicesEnumerated with the full
        // list.
        if (!devicesEnumerated)
        {
            return;
        }

        RequestSaveToDatabase(device.DeviceId);

        DeviceAttached?.Invoke(device);
    }

    /// <summary>
    /// Handles the device deactivated notification
    /// </summary>
    /// <param name="device">The device detaching.</param>
    private void HandleDeviceDetached(IAttachedDevice device)
    {
        using var performanceLogger = new PerformanceLogger(
                logger: logger,
                methodName: "HandleDeviceDeactivated for {ProductName}",
                device.ProductName);

        UnsubscribeAndRemoveDevice(device);

        // Only devices that were active get a historical record; a device that detached while
        // still starting up leaves no trace in history.
        if (device.WasActiveBeforeDetach)
        {
            HistoricizeDevice(device);
        }

        // Covers a device detaching before activation, when it is still only in the inactive map.
        intermittentIdToInactiveDevice.Remove(device.IntermittentDeviceId, out _);

        // Remove historical devices with the same serial number
        if (AnyActiveDevicesWithSerialNumber(device))
        {
            RemoveHistoricalDevices(device);
        }

        // Saves the whole current list but marks this ID, which now refers to the historical
        // record or to no entry at all.
        RequestSaveToDatabase(device.DeviceId);

        DeviceDetached?.Invoke(device);
    }

    /// <summary>
    /// Unsubscribes and removes device.
    /// </summary>
    /// <param name="device">thet device</param>
    private void UnsubscribeAndRemoveDevice(IAttachedDevice device)
    {
        device.Updated -= HandleDeviceUpdated;
        device.Activated -= HandleDeviceActivated;
        device.Detached -= HandleDeviceDetached;
        device.DeviceManagedDFUStatusChanged -= HandleDeviceManagedDFUStatusChangedNotification;
        device.SettingChanged -= HandleDeviceSettingChanged;

        // Keyed removal by DeviceId; an inactive device that is not in this map is skipped with no
        // error.
        idToActiveDevice.Remove(device.DeviceId, out _);

        device.Dispose();
    }

    /// <summary>
    /// Handles a device update notification.
    /// </summary>
    /// <param name="device">The device being updated.</param>
    private void HandleDeviceUpdated(IAttachedDevice device)
    {
        using var performanceLogger = new PerformanceLogger(
                logger: logger,
                methodName: "HandleDeviceUpdated for {ProductName}",
                device.ProductName);

        logger.LogDebug("Device {ProductName} updated in {DeviceState} state", device.ProductName, device.State);

        // Updates from inactive devices are neither saved nor forwarded, so listeners only hear
        // about devices already announced as attached.
        if (!device.Active)
        {
            logger.LogInformation(
                "HandleDeviceUpdated executed for device {ProductName} (Device not active)",
                device.ProductName);
            return;
        }

        RequestSaveToDatabase(device.DeviceId);

        DeviceUpdated?.Invoke(device);
    }

    /// <summary>
    /// Handles a device DFU update available notification.
    /// </summary>
    /// <param name="device">The device with DFU available. </param>
    /// <param name="dfuStatus">Managed DFU status</param>
    private void HandleDeviceManagedDFUStatusChangedNotification(IAttachedDevice device, DeviceManagedDFUStatus dfuStatus)
    {
        using var performanceLogger = new PerformanceLogger(
                logger: logger,
                methodName: "HandleDFUAvailableNotification for {ProductName}",
                device.ProductName);

        logger.LogInformation("Device {ProductName} DFU status changed to {DfuStatus}", device.ProductName, dfuStatus.State);

        DeviceManagedDfuStatusChanged?.Invoke(device, dfuStatus);
    }

    /// <summary>
    /// Handles a setting changed notification.
    /// </summary>
    /// <param name="device">The device.</param>
    /// <param name="setting">The setting.</param>
    private void HandleDeviceSettingChanged(IAttachedDevice device, Setting setting)
    {
        using var performanceLogger = new PerformanceLogger(
                logger: logger,
                methodName: "HandleDeviceSettingChanged for {ProductName}",
                device.ProductName);

        // Same rule as updates: settings changes from devices not yet active are dropped, not
        // queued.
        if (!device.Active)
        {
            logger.LogInformation(
                "HandleDeviceSettingChanged executed for device {ProductName} (Device not active)",
                device.ProductName);
            return;
        }

        DeviceSettingChanged?.Invoke(device, setting);
    }

    /// <summary>
    /// Handles a device add or update event.
    /// </summary>
    /// <param name="data">The device notification data.</param>
    /// <returns>The created or updated device.</returns>
    private IAttachedDevice CreateDevice(DeviceNotificationData data)
    {
        using var performanceLogger = new PerformanceLogger(
                logger: logger,
                methodName: "RVV2 CreateDevice for {DeviceName}",
                data.Name);

        var device = new AttachedDevice(
            loggerFactory: loggerFactory,
            deviceEnumeration: deviceEnumeration,
            deviceOperations: deviceOperations,
            deviceEvents: deviceEvents,
            graphQlQuery: graphQlQuery,
            subscription: subscription,
            certificateUtilties: certificatesUtilities,
            lensDeviceIdOptions: lensDeviceIdOptions,
            hardwareProductDataProvider: hardwareProductDataProvider,
            clientContextProvider: clientContextProvider,
            serviceProvider: serviceProvider,
            deviceType: data.DeviceType);

        device.Updated += HandleDeviceUpdated;
        device.Activated += HandleDeviceActivated;
        device.Detached += HandleDeviceDetached;
        device.DeviceManagedDFUStatusChanged += HandleDeviceManagedDFUStatusChangedNotification;
        device.SettingChanged += HandleDeviceSettingChanged;

        // Inactive devices are keyed by IntermittentDeviceId, not DeviceId, so they can be tracked
        // before a stable ID is known; activation and detach both remove by that same key.
        intermittentIdToInactiveDevice[device.IntermittentDeviceId] = device;

        // The device is registered and in the inactive map before Attach runs, because Attach may
        // raise Activated synchronously; HandleDeviceActivated then moves it to the active map and
        // expects its handlers to be wired already.
        device.Attach(data, idToHistoricalDevice);

        logger.LogDebug("Device {ProductName} added in {DeviceState} state", device.ProductName, device.State);

        return device;
    }

    /// <summary>
    /// Historicize a device.
    /// </summary>
    /// <param name="device">The device to historicize.</param>
    private void HistoricizeDevice(IAttachedDevice device)
    {
        // Historicize regardless of the state because
        // no active or historical device might get stuck in a state
        idToHistoricalDevice[device.DeviceId] = device.Historicize();

        logger.LogDebug(
            "Device {ProductName} historicized in {DeviceState} state",
            device.ProductName,
            device.State);
    }

    /// <summary>
    /// Remove historical devices.
    /// </summary>
    public void RemoveHistoricalDevices()
    {
        // Blocks the caller until the constructor's load finishes, so Clear cannot run before
        // loaded entries are added and leave them behind. If the load faulted, its exception is
        // thrown from here.
        loadHistoricalDevicesTask.GetAwaiter().GetResult();

        using var performanceLogger = new PerformanceLogger(
            logger: logger,
            methodName: "RemoveHistoricalDevices");

        logger.LogDebug("Removing historical devices from file database ");

        try
        {
            if (!idToHistoricalDevice.Any())
            {
                logger.LogDebug("No historical devices to remove");
                return;
            }

            var removedCount = idToHistoricalDevice.Count;
            idToHistoricalDevice.Clear();

            logger.LogDebug("{DevicesCount} historical devices removed", removedCount);
            RequestSaveToDatabase();
        }
        catch (Exception e)
        {
            logger.LogError(e, "An error occurred while removing historical devices from the device list");
        }
    }

    /// <summary>
    /// Removes a specific historical device.
    /// </summary>
    /// <param name="deviceId">The ID of the device to remove.</param>
    /// <returns>True if the device was remove, false if it was not found.</returns>
    public bool RemoveHistoricalDevice(string deviceId)
    {
        // Waits for the initial load so a device that has not finished loading is not reported as
        // not found.
        loadHistoricalDevicesTask.GetAwaiter().GetResult();

        using var performanceLogger = new PerformanceLogger(
            logger: logger,
            methodName: "RemoveHistoricalDevice for device ID {DeviceId}",
            deviceId);

        if (!idToHistoricalDevice.Remove(deviceId, out _))
        {
            logger.LogInformation(
                "RemoveHistoricalDevice executed for device ID {DeviceId} (Device not found)",
                deviceId);
            return false;
        }

        RequestSaveToDatabase(deviceId);

        logger.LogInformation(
            "RemoveHistoricalDevice executed for device ID {DeviceId}",
            deviceId);
        return true;
    }

    /// <summary>
    /// Remove historical device with the same serial number.
    /// </summary>
    /// <param name="device">The device.</param>
    private void RemoveHistoricalDevices(IDevice device)
    {
        // Also blocks synchronously; it is reached from device event handlers, so those handlers
        // wait for the load too.
        loadHistoricalDevicesTask.GetAwaiter().GetResult();

        IEnumerable<IDevice> foundDevices = FindHistoricalDevicesBySerialNumber(device);

        bool historicalDeviceRemoved = false;

        foreach (IDevice d in foundDevices)
        {
            if (idToHistoricalDevice.TryRemove(d.DeviceId, out IDevice _))
            {
                historicalDeviceRemoved = true;

                HistoricalDeviceRemoved?.Invoke(d);
            }
        }

        // If we didn't find any historical devices with the same serial number, remove the device by ID
        if (!historicalDeviceRemoved && idToHistoricalDevice.TryRemove(device.DeviceId, out IDevice _))
        {
            HistoricalDeviceRemoved?.Invoke(device);
        }

        // Runs even when nothing was removed above, because the peer records are matched through
        // cross-referenced serial numbers, not the device's own serial number.
        RemovePossibleLeftOverHistoricalEarbuds(device);
    }

    /// <summary>
    /// A historical active device may result in two history devices being created.
    /// When that happens, the pair of historical wireless earbuds serial numbers are removed
    /// </summary>
    /// <param name="device">The device</param>
    private void RemovePossibleLeftOverHistoricalEarbuds(IDevice device)
    {
        // A set of devices, not strings, despite the name; it keeps a record matched by more than
        // one rule from being removed twice.
        var serialNumbers = new HashSet<IDevice>();

        if (!string.IsNullOrEmpty(device.Properties?.PeerDevices?.ChargeCase?.GenesSerialNumber))
        {
            IEnumerable<IDevice> sn = idToHistoricalDevice
                .Where(d => d.Value?.Properties?.PeerDevices?.ChargeCase?.GenesSerialNumber == device.Properties?.PeerDevices?.ChargeCase?.GenesSerialNumber)
                .Select(x => x.Value);
            serialNumbers.UnionWith(sn);
        }

        if (!string.IsNullOrEmpty(device.Properties?.PeerDevices?.Earbud?.GenesSerialNumber))
        {
            IEnumerable<IDevice> sn = idToHistoricalDevice
                .Where(d => d.Value.Properties.SerialNumber == device.Properties?.PeerDevices?.Earbud?.GenesSerialNumber)
                .Select(x => x.Value);
            serialNumbers.UnionWith(sn);
        }

        if (!string.IsNullOrEmpty(device?.Properties?.SerialNumber))
        {
            IEnumerable<IDevice> sn = idToHistoricalDevice
                .Where(d => d.Value?.Properties?.PeerDevices?.Earbud?.GenesSerialNumber == device.Properties.SerialNumber)
                .Select(x => x.Value);
            serialNumbers.UnionWith(sn);
        }

        // TryRemove guards against a record already removed by a concurrent caller, so
        // HistoricalDeviceRemoved fires at most once per record here.
        foreach (IDevice d in serialNumbers)
        {
            if (idToHistoricalDevice.TryRemove(d.DeviceId, out IDevice? _))
            {
                HistoricalDeviceRemoved?.Invoke(d);
            }
        }
    }

    /// <summary>
    /// Find historical devices with the same serial number.
    /// </summary>
    /// <param name="device">The device.</param>
    private IEnumerable<IDevice> FindHistoricalDevicesBySerialNumber(IDevice device)
    {
        string? serialNumber = device.Properties?.SerialNumber;

        // Null or empty serial numbers never match, so devices without one are not grouped
        // together as one.
        if (string.IsNullOrEmpty(serialNumber))
        {
            return Enumerable.Empty<IDevice>();
        }

        // The result is lazy; the caller removes items from the same dictionary while iterating
        // it, which ConcurrentDictionary allows without throwing.
        return idToHistoricalDevice.Values.Where(d => d.Properties.SerialNumber == serialNumber);
    }

    /// <summary>
    /// Checks whether any active device has the same serial number.
    /// </summary>
    /// <param name="device">The device.</param>
    private bool AnyActiveDevicesWithSerialNumber(IDevice device)
    {
        string? serialNumber = device.Properties?.SerialNumber;

        if (string.IsNullOrEmpty(serialNumber))
        {
            return false;
        }

        // Plain string equality, so unlike the ID keys, serial numbers compare case-sensitively.
        return idToActiveDevice.Values.Any(d => d.Properties.SerialNumber == serialNumber);
    }
}
