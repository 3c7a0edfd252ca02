/*
 * Runs the client API as a background service. The constructor fills two routes, and both must be
 * set before clients connect. HandleRequest puts request handlers into requestHandlers, keyed by
 * type name. Report subscribes bus events that become outgoing messages. After InitializeAsync
 * opens the listener, AcceptClientsAsync starts a ServeClientAsync per connection. That method
 * does the handshake in AcceptWebSocketAsync and feeds each received message to Dispatch. Forward
 * and the request handlers share responseCache, always touched under its Lock. clients is the live
 * set that Forward sends to, and slews holds one running slew per device setting.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LensControlService.Events;
using LensControlService.Interfaces.Version;
using LensControlService.JsonMessageClient;
using LensControlService.Events.Devices;
using LensControlService.Events.Devices.Settings;
using LensControlService.Interfaces.MessagingAbstractions.ServiceToService;
using LensControlService.LensServiceApi.Messages;
using LensControlService.LensServiceApi.Messages.Dfu;
using LensControlService.Utilities;
using LensControlService.Utilities.ConfigurationOptions;
using LensControlService.Utilities.Json;
using LensControlService.Utilities.Networking;
using Microsoft.Extensions.Options;
using ClientRegistered = LensControlService.LensServiceApi.Messages.ClientRegistered;
using ClientRegisteredEvent = LensControlService.Events.ClientRegistered;
using Device = LensControlService.LensServiceApi.Messages.Device;
using ErrorOccurred = LensControlService.LensServiceApi.Messages.ErrorOccurred;
using ErrorOccurredEvent = LensControlService.Events.ErrorOccurred;

namespace LensControlService.LensServiceApi.SocketServer;

/// <summary>
/// Serves the client apps: a WebSocket endpoint on this machine's loopback, its port from the
/// setting LensServiceApi:Port. Each text frame is one JSON message whose Type names it. A client
/// registers with RegisterClient and then receives the message types it subscribed to; its requests
/// are published on the bus as the events they pair with, and the bus events that answer or report
/// are sent to the clients as API messages. The last responses are kept in the ResponseCache and
/// resent to a client that registers.
/// </summary>
public sealed class SocketServerBackgroundService : EventHandlingBackgroundService
{
    /// <summary>
    /// The fixed value that the RFC 6455 handshake appends to the client's key before hashing.
    /// </summary>
    private const string WebSocketGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";

    private readonly int port;
    /// <summary>
    /// Used only by SetDeviceSetting, to turn a JSON setting value, including compound values, into
    /// a CLR object.
    /// </summary>
    private static readonly JsonSerializerOptions SettingValueOptions = new() { Converters = { new CompoundSettingValueJsonObjectConverter() } };

    private readonly ILensControlServiceVersion version;
    private readonly TimeSpan maximumSlew;
    /// <summary>
    /// At most one slew runs per device and setting. A new slew request for the same pair cancels
    /// the one stored here.
    /// </summary>
    private readonly ConcurrentDictionary<(string DeviceId, string SettingName), CancellationTokenSource> slews = new();
    private readonly ResponseCache responseCache = new();
    /// <summary>
    /// Used as a set; the bool value has no meaning. Only clients that finished the WebSocket
    /// handshake are in it.
    /// </summary>
    private readonly ConcurrentDictionary<Client, bool> clients = new();
    /// <summary>
    /// Keyed by the request's type name. It is written only by HandleRequest in the constructor and
    /// afterwards only read by Dispatch.
    /// </summary>
    private readonly Dictionary<string, Action<Client, string>> requestHandlers = new();
    private TcpListener? listener;

    public SocketServerBackgroundService(ILogger<SocketServerBackgroundService> logger, IBus eventBus,
        IConfiguration configuration, ILensControlServiceVersion version, IOptions<DeviceSettingsOptions> deviceSettingsOptions)
        : base(logger, nameof(SocketServerBackgroundService), eventBus)
    {
        this.version = version;
        // Falls back to the default port when the setting is absent.
        port = configuration.GetValue(WebSocketMessageClient.PortSetting, WebSocketMessageClient.DefaultPort);
        maximumSlew = TimeSpan.FromSeconds(deviceSettingsOptions.Value.MaximumSlewSeconds);

        HandleRequest<RegisterClient>(HandleRegisterClient);
        // Answered straight from the cache to the asking client, without the bus. If no list has
        // been cached yet, the answer is an empty DeviceList.
        HandleRequest<GetDeviceList>((client, _) => Send(client, CachedDeviceList()));
        HandleRequest<GetDeviceSettingsMetadata>(HandleGetDeviceSettingsMetadata);
        HandleRequest<DeviceSettings>(request => new DeviceSettingsRequested { DeviceId = request.DeviceId });
        HandleRequest<DeviceSetting>(request => new DeviceSettingValueRequested { DeviceId = request.DeviceId, SettingName = request.Setting.Name });
        // A value still in JSON form (JsonElement) is turned into an object with
        // SettingValueOptions. Any other value is passed on unchanged.
        HandleRequest<SetDeviceSetting>(request => new DeviceSettingUpdateRequested
        {
            DeviceId = request.DeviceId,
            SettingName = request.Name,
            SettingValue = request.Value is JsonElement value ? value.Deserialize<object?>(SettingValueOptions) : request.Value,
            SettingValueCompound = request.GetBusListSettingsValueCompound(),
            AutoMode = request.AutoMode,
        });
        HandleRequest<SlewDeviceSetting>((_, request) => HandleSlewDeviceSetting(request));
        // When a path is given, the set request is published before the read request. Either way
        // the current log configuration is requested, and its answer comes back through
        // DeviceLibraryLogRetrieved.
        HandleRequest<DeviceLibraryLogConfiguration>((_, request) =>
        {
            if (!string.IsNullOrEmpty(request.Path))
            {
                subscription.Publish(new DeviceLibrarySetLogRequested { Path = request.Path, LogLevel = request.LogLevel });
            }

            subscription.Publish(new DeviceLibraryLogRequested());
        });
        HandleRequest<RegisterSoftphones>(HandleRegisterSoftphones);
        // Replaces any cached status with the same Id and appends the new one at the end. The
        // status then goes to every subscribed client, the sender included if it subscribed.
        HandleRequest<SoftphoneStatus>((_, status) => Forward(status, () =>
            responseCache.softphoneStatuses = [.. responseCache.softphoneStatuses.Where(s => s.Id != status.Id), status]));
        // The softphone's Enabled flag is changed inside Forward's cache lock, before the control
        // message is passed to subscribers.
        HandleRequest<SoftphoneControl>((_, control) => Forward(control, () => SetSoftphoneEnabled(control.Id, control.Enabled)));
        HandleRequest<Messages.Api.InCall>(inCall => new SoftphoneInCallUpdated { InCall = inCall.IsInCall });
        HandleRequest<Messages.Api.CallEvent>(callEvent => new Events.Events.CallControl.CallEventReceived
        {
            CallId = callEvent.CallEventInfo.CallId,
            DeviceId = callEvent.CallEventInfo.DeviceId,
            Name = callEvent.CallEventInfo.Name,
        });

        // A full enumeration replaces the whole cached device list.
        Report<DevicesEnumerated>(enumerated => new DeviceList { Devices = [.. enumerated.DevicesProperties.Select(ToDevice)] },
            list => responseCache.deviceList = (DeviceList)list);
        Report<DeviceListCleaned>(cleaned => new DeviceList { Devices = [.. cleaned.DevicesProperties.Select(ToDevice)] },
            list => responseCache.deviceList = (DeviceList)list);
        // Caches the attach message itself and also merges the device into the cached list. This
        // runs under the cache lock, so WithDevice reads a stable list.
        Report<LensControlService.DeviceAttached>(attached => new Messages.DeviceAttached { Device = ToDevice(attached.Properties) },
            message => responseCache.deviceList = WithDevice(responseCache.deviceAttached = (Messages.DeviceAttached)message, ((Messages.DeviceAttached)message).Device));
        Report<LensControlService.DeviceUpdated>(updated => new Messages.DeviceUpdated { Device = ToDevice(updated.Properties) },
            message => responseCache.deviceList = WithDevice(responseCache.deviceUpdated = (Messages.DeviceUpdated)message, ((Messages.DeviceUpdated)message).Device));
        // A detach keeps the device in the cached list but marks it offline; see WithDevice.
        Report<LensControlService.DeviceDetached>(detached => new Messages.DeviceDetached { DeviceId = detached.Properties.DeviceId },
            message => responseCache.deviceList = WithDevice(responseCache.deviceDetached = (Messages.DeviceDetached)message, null));
        Report<DeviceSettingsRead>(read => new DeviceSettings { DeviceId = read.DeviceId, Settings = [.. read.Settings] },
            message => responseCache.deviceSettingsList = (DeviceSettings)message);
        Report<DeviceSettingValueRead>(read => new DeviceSetting { DeviceId = read.DeviceId, Setting = read.Setting },
            message => responseCache.deviceSetting = (DeviceSetting)message);
        // Cached per device id, with the last read winning. HandleGetDeviceSettingsMetadata
        // answers only from this map.
        Report<DeviceSettingsMetadataRead>(read => new DeviceSettingsMetadata { DeviceId = read.DeviceId, Settings = [.. read.SettingsMetadata] },
            message => responseCache.deviceSettingsMetadata[((DeviceSettingsMetadata)message).DeviceId] = (DeviceSettingsMetadata)message);
        Report<DeviceLibraryLoaded>(loaded => new DeviceLibraryVersion { Version = loaded.Version },
            message => responseCache.deviceLibraryVersion = (DeviceLibraryVersion)message);
        Report<DeviceLibraryLogRetrieved>(log => new DeviceLibraryLogConfiguration { Path = log.Path, LogLevel = log.LogLevel },
            message => responseCache.deviceLibraryLog = (DeviceLibraryLogConfiguration)message);
        // Errors are not cached, so a client that registers later does not receive earlier errors.
        Report<ErrorOccurredEvent>(error => new ErrorOccurred { Source = error.Source, Code = error.Code, Message = error.Message });
        // A write that the device refuses reaches the clients as an error with its text; a done
        // write is answered by the setting's new value.
        Report<DeviceSettingUpdated>(updated => updated.Status ? null : new ErrorOccurred
        {
            Source = ErrorSource.DeviceSettings,
            Code = ErrorCode.General_Unknown,
            Message = $"Failed to update setting {updated.SettingName} of {updated.DeviceId}: {updated.ErrorDesc}",
        });

        // The MTR settings (answered on Windows only): MtrSettingsList reads them all; MtrSetting
        // reads one, or sets it when it carries a value.
        HandleRequest<MtrSettingsList>(_ => new MtrSettingsRequested());
        // The value text comes from the first non-null of Value, ValueBool and ValueString. For
        // example, ValueBool true gives "True", which becomes an update request. If all are null,
        // or the text is empty, a read request is sent instead.
        HandleRequest<MtrSetting>(request =>
            (request.Setting.Value?.ToString() ?? request.Setting.ValueBool?.ToString() ?? request.Setting.ValueString) is { Length: > 0 } value
                ? new MtrSettingUpdateRequested { Name = request.Setting.Name, Value = value }
                : new MtrSettingValueRequested { Name = request.Setting.Name });
        Report<MtrSettingsRead>(read => new MtrSettingsList { Settings = [.. read.Settings] },
            message => responseCache.mtrSettingsList = (MtrSettingsList)message);
        Report<MtrSettingValueRead>(read => new MtrSetting { Setting = read.Setting },
            message => responseCache.mtrSetting = (MtrSetting)message);
        Report<MtrSettingUpdated>(updated => updated.Status ? null : new ErrorOccurred
        {
            Source = ErrorSource.DeviceSettings,
            Code = ErrorCode.General_Unknown,
            Message = $"Failed to update MTR setting {updated.Name}: {updated.ErrorDesc}",
        });

        // Firmware and software updates.
        HandleRequest<ScheduleDfu>(request => new ScheduleDfuRequested
        {
            Id = Guid.NewGuid(),
            DeviceId = request.DeviceId,
            DfuType = request.DfuType,
            FirmwareVersion = request.FirmwareVersion,
            FirmwareUrl = request.FirmwareUrl,
            LanguageId = request.LanguageId,
            IsTimeToExecuteDfu = true,
        });
        HandleRequest<CancelDfu>(request => new DfuCancellationRequested { DfuRequestId = request.DfuRequestId });
        HandleRequest<GetAvailableNewerDFU>(request => new GetAvailableNewerDFURequest { DeviceId = request.DeviceId });
        HandleRequest<PostponeDFU>(request => new PostponeDFURequested { DeviceId = request.DeviceId });
        HandleRequest<AvailableDeviceFirmware>(request => new GetAvailableDeviceFirmwareRequested { Request = request });
        HandleRequest<DfuAutomaticUpdateSettings>(request => new DfuAutomaticUpdateSettingsChangeRequested
        {
            StartTime = request.StartTime,
            EndTime = request.EndTime,
            CheckInterval = request.CheckInterval,
            DisableMTRUpdate = request.DisableMTRUpdate,
        });
        HandleRequest<AvailableSoftwareUpdate>(request => new AvailableSoftwareUpdateCheckRequested { Component = request.Component });
        HandleRequest<SoftwareUpdateExecution>(request => new SoftwareUpdateExecutionRequested { Component = request.Component, TargetVersion = request.TargetVersion });
        HandleRequest<PostponeSoftwareUpdate>(request => new PostponeSoftwareUpdateRequested { Component = request.Component });
        // Only the latest status per device is cached and replayed on registration.
        Report<DfuStatusChanged>(status => new DfuExecutionStatus
        {
            DfuRequestId = status.DfuRequestId,
            DeviceId = status.DeviceId,
            Status = status.ScheduleStatus,
            FailedToStartStatus = status.FailedToStartStatus,
            FirmwareVersion = status.FirmwareVersion,
            DfuFileDownloadStatus = status.DfuFileDownloadStatus,
            Progress = status.Progress,
        }, message => responseCache.dfuExecutionStatuses[((DfuExecutionStatus)message).DeviceId] = (DfuExecutionStatus)message);
        Report<DeviceDFUStatusResponse>(status => new DeviceDFUStatus
        {
            DeviceId = status.DeviceId,
            Version = status.Version,
            ReleaseNoteUrl = status.ReleaseNoteUrl,
            Statuses = status.Statuses,
        }, message => responseCache.dfuAvailability[((DeviceDFUStatus)message).DeviceId] = (DeviceDFUStatus)message);
        // The bus response already carries the API message, so it is sent as is.
        Report<GetAvailableDeviceFirmwareResponse>(response => response.Response,
            message => responseCache.firmwareListForDevice = (AvailableDeviceFirmware)message);
        Report<DfuAutomaticUpdateSettingsChanged>(settings => new DfuAutomaticUpdateSettings
        {
            StartTime = settings.StartTime,
            EndTime = settings.EndTime,
            CheckInterval = settings.CheckInterval,
            DisableMTRUpdate = settings.DisableMTRUpdate,
        }, message => responseCache.dfuAutomaticUpdate = (DfuAutomaticUpdateSettings)message);
        // A missing available version is sent as an empty string.
        Report<NewestSoftwareVersionRetrieved>(newest => new AvailableSoftwareUpdate
        {
            AvailableVersion = newest.AvailableVersion ?? string.Empty,
            CurrentVersion = newest.CurrentVersion,
            Component = newest.Component,
            Statuses = newest.Statuses,
        }, message => responseCache.availableSoftwareUpdate = (AvailableSoftwareUpdate)message);
        // In progress takes precedence; otherwise Success decides between success and error. This
        // status is not cached.
        Report<LensDesktopUpdateStatusEvent>(update => new SoftwareUpdateExecutionStatus
        {
            Version = update.Version,
            Status = update.UpdateInProgress ? SoftwareUpdateStatus.InProgress : update.Success ? SoftwareUpdateStatus.Success : SoftwareUpdateStatus.Error,
        });
        Report<SoftwareUpdateExecutionStatusChanged>(update => new SoftwareUpdateExecutionStatus { Component = update.Component, Status = update.Status });
    }

    /// <summary>
    /// Listens on loopback only. The accept loop runs as a tracked task, so this returns at once.
    /// </summary>
    protected override Task InitializeAsync(CancellationToken gracefulShutdownToken)
    {
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        logger.LogInformation("Client API listening on ws://localhost:{Port}/", listener.GetPort());
        tasksTracker.Add(AcceptClientsAsync(listener, gracefulShutdownToken));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Stopping the listener ends the accept loop. Aborting each socket ends its connection, so its
    /// serving task runs its cleanup.
    /// </summary>
    protected override void Shutdown(CancellationToken ungracefulShutdownToken)
    {
        listener?.Stop();
        foreach (var client in clients.Keys)
        {
            client.Socket.Abort();
        }
    }

    /// <summary>
    /// A second registration for the same type name replaces the first. The JSON is deserialized
    /// into the request type only when a message of that type arrives.
    /// </summary>
    private void HandleRequest<TRequest>(Action<Client, TRequest> handler) where TRequest : JsonMessage
    {
        requestHandlers[typeof(TRequest).Name] = (client, json) =>
            handler(client, JsonSerializer.Deserialize<TRequest>(json, DefaultJsonOptions.Deserialize)!);
    }

    /// <summary>
    /// Publishes a client's request on the bus as the event it pairs with.
    /// </summary>
    private void HandleRequest<TRequest>(Func<TRequest, IEvent> toEvent) where TRequest : JsonMessage
    {
        HandleRequest<TRequest>((_, request) => subscription.Publish(toEvent(request)));
    }

    /// <summary>
    /// Sends the API message of a bus event to the clients, after keeping it in the cache.
    /// </summary>
    private void Report<TEvent>(Func<TEvent, JsonMessage?> toMessage, Action<JsonMessage>? cache = null) where TEvent : class, IEvent
    {
        // When toMessage gives null, as for a successful setting update, nothing is cached or
        // sent.
        subscription.RegisterBlocking<TEvent>(incoming =>
        {
            var message = toMessage(incoming);
            if (message is not null)
            {
                // The cache action runs inside Forward under the cache lock.
                Forward(message, () => cache?.Invoke(message));
            }
        });
    }

    /// <summary>
    /// Updates the cache under its lock, then sends outside the lock to each client whose
    /// subscriptions name this message type. A client that has not registered has no subscriptions
    /// and receives nothing.
    /// </summary>
    private void Forward(JsonMessage message, Action updateCache)
    {
        lock (responseCache.Lock)
        {
            updateCache();
        }

        foreach (var client in clients.Keys.Where(c => c.Subscriptions.Contains(message.Type)))
        {
            Send(client, message);
        }
    }

    /// <summary>
    /// The reply comes first, then the bus event, then the replay of cached messages. Registering
    /// again replaces the client's name and subscriptions.
    /// </summary>
    private void HandleRegisterClient(Client client, RegisterClient registerClient)
    {
        client.Name = registerClient.Name;
        // Copied into a set, so duplicate subscriptions collapse.
        client.Subscriptions = [.. registerClient.Subscriptions];
        logger.LogInformation("Client {Name} registered", client.Name);
        Send(client, new ClientRegistered
        {
            Name = client.Name,
            ServiceProductName = version.ProductName,
            ServiceVersion = version.Version,
        });
        subscription.Publish(new ClientRegisteredEvent { Name = client.Name });

        List<JsonMessage?> cached;
        lock (responseCache.Lock)
        {
            // A snapshot is taken under the lock and sent after the lock is released, so a slow
            // client does not hold the lock. The list order is the replay order.
            cached =
            [
                responseCache.deviceLibraryVersion, responseCache.deviceList, responseCache.deviceLibraryLog,
                responseCache.deviceSettingsList, responseCache.deviceSetting, responseCache.softphonesList,
                .. responseCache.softphoneStatuses, .. responseCache.deviceSettingsMetadata.Values,
                responseCache.dfuAutomaticUpdate, responseCache.firmwareListForDevice, responseCache.availableSoftwareUpdate,
                .. responseCache.dfuAvailability.Values, .. responseCache.dfuExecutionStatuses.Values,
                responseCache.mtrSettingsList, responseCache.mtrSetting,
            ];
        }

        // Unset (null) cache entries are dropped, and so is anything the client did not subscribe
        // to.
        foreach (var message in cached.OfType<JsonMessage>().Where(m => client.Subscriptions.Contains(m.Type)))
        {
            Send(client, message);
        }
    }

    /// <summary>
    /// Unknown device ids are answered with a DeviceSettingsReadingFailed error, sent only to the
    /// asking client.
    /// </summary>
    private void HandleGetDeviceSettingsMetadata(Client client, GetDeviceSettingsMetadata request)
    {
        DeviceSettingsMetadata? metadata;
        lock (responseCache.Lock)
        {
            responseCache.deviceSettingsMetadata.TryGetValue(request.DeviceId, out metadata);
        }

        Send(client, metadata as JsonMessage ?? new ErrorOccurred
        {
            Source = ErrorSource.DeviceSettings,
            Code = ErrorCode.DeviceSettingsReadingFailed,
            Message = $"Unknown device {request.DeviceId}",
        });
    }

    /// <summary>
    /// Sets the setting to the given value, then, while the slew is active and for at most the
    /// configured time, moves it by the rate every second. A rate of 0 moves it at once.
    /// </summary>
    private void HandleSlewDeviceSetting(SlewDeviceSetting request)
    {
        // Any running slew for this device and setting is cancelled first, so a request with
        // Active false just stops it.
        if (slews.TryRemove((request.DeviceId, request.SettingName), out var running))
        {
            running.Cancel();
        }

        if (!request.Active)
        {
            return;
        }

        // The slew ends on shutdown or once maximumSlew has elapsed, whichever comes first.
        var slew = CancellationTokenSource.CreateLinkedTokenSource(gracefulShutdownToken);
        slew.CancelAfter(maximumSlew);
        // Stored so that the next request for the same pair can cancel it.
        slews[(request.DeviceId, request.SettingName)] = slew;
        tasksTracker.Add(Task.Run(async () =>
        {
            // For example, Value 10 and Rate 2 publish 10, 12, 14 and so on once a second until
            // cancelled. With Rate 0, 10 is published once and the loop exits.
            var value = request.Value;
            do
            {
                subscription.Publish(new DeviceSettingUpdateRequested { DeviceId = request.DeviceId, SettingName = request.SettingName, SettingValue = value });
                value += request.Rate;
                // The ContinueWith absorbs the cancellation of the delay. A cancelled slew then
                // leaves through the loop condition, with no exception and no further publish.
                await Task.Delay(TimeSpan.FromSeconds(1), slew.Token).ContinueWith(_ => { }, TaskScheduler.Default);
            }
            while (request.Rate != 0 && !slew.IsCancellationRequested);
        }));
    }

    /// <summary>
    /// A device is Online only when it is flagged attached and its state is Attached; otherwise it
    /// is Offline.
    /// </summary>
    private static Device ToDevice(DeviceData properties) => new()
    {
        DeviceId = properties.DeviceId,
        Path = properties.PrimaryConnectionBusDeviceId,
        State = properties.Attached && properties.State == LensControlService.DeviceState.Attached ? Messages.DeviceState.Online : Messages.DeviceState.Offline,
        Attached = properties.Attached,
        ProductName = properties.ProductName,
        SystemName = properties.SystemName,
        BluetoothAddress = properties.BluetoothAddress,
        SerialNumber = properties.SerialNumber,
        Vid = properties.Vid,
        Pid = properties.Pid,
        ConnectionDetails = properties.ConnectionDetails,
    };

    /// <summary>
    /// The cached device list with the device replaced, added, or, for a detach, marked detached.
    /// </summary>
    private DeviceList WithDevice(JsonMessage change, Device? device)
    {
        // With no cached list yet, the change is applied to an empty list.
        var devices = responseCache.deviceList?.Devices ?? [];
        if (change is Messages.DeviceDetached detached)
        {
            // The entry stays in the list, switched to not attached and offline. An id that is not
            // in the list leaves the entries unchanged.
            return new DeviceList { Devices = [.. devices.Select(d => d.DeviceId == detached.DeviceId ? d with { Attached = false, State = Messages.DeviceState.Offline } : d)] };
        }

        // Any entry with the same id is removed and the new device is appended, so an update moves
        // it to the end. For example, [A, B, C] with B updated becomes [A, C, B'].
        return new DeviceList { Devices = [.. devices.Where(d => d.DeviceId != device!.DeviceId), device!] };
    }

    /// <summary>
    /// Known softphones keep their Enabled flag; new ids are added as enabled. The asking client
    /// receives SoftphonesRegistered, and then the full list goes to subscribers. The Forward cache
    /// action is empty because the cache was already updated here.
    /// </summary>
    private void HandleRegisterSoftphones(Client client, RegisterSoftphones registerSoftphones)
    {
        SoftphonesList list;
        lock (responseCache.Lock)
        {
            var known = responseCache.softphonesList.Softphones;
            list = responseCache.softphonesList = new SoftphonesList
            {
                Softphones =
                [
                    .. known,
                    .. registerSoftphones.Softphones.Where(s => known.All(k => k.Id != s.Id))
                        .Select(s => new SoftphonesRegisteredEntry { Id = s.Id, Enabled = true }),
                ],
            };
        }

        Send(client, new SoftphonesRegistered { Softphones = list.Softphones });
        Forward(list, () => { });
    }

    /// <summary>
    /// Called inside Forward's cache lock. An unknown id leaves every entry unchanged.
    /// </summary>
    private void SetSoftphoneEnabled(string id, bool enabled)
    {
        responseCache.softphonesList = responseCache.softphonesList with
        {
            Softphones = [.. responseCache.softphonesList.Softphones.Select(s => s.Id == id ? s with { Enabled = enabled } : s)],
        };
    }

    private DeviceList CachedDeviceList()
    {
        lock (responseCache.Lock)
        {
            return responseCache.deviceList ?? new DeviceList();
        }
    }

    /// <summary>
    /// Each accepted connection is served in its own tracked task. Cancellation, or the listener
    /// being stopped or disposed, ends the loop without an error.
    /// </summary>
    private async Task AcceptClientsAsync(TcpListener server, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            TcpClient tcpClient;
            try
            {
                tcpClient = await server.AcceptTcpClientAsync(cancellationToken);
            }
            catch (Exception exception) when (exception is OperationCanceledException or SocketException or ObjectDisposedException)
            {
                return;
            }

            tasksTracker.Add(ServeClientAsync(tcpClient, cancellationToken));
        }
    }

    /// <summary>
    /// The using disposes the TCP connection when serving ends, including after a failed handshake.
    /// </summary>
    private async Task ServeClientAsync(TcpClient tcpClient, CancellationToken cancellationToken)
    {
        using var connection = tcpClient;
        var socket = await AcceptWebSocketAsync(connection.GetStream(), cancellationToken);
        if (socket is null)
        {
            return;
        }

        // A client is added to clients only after the handshake has succeeded.
        var client = new Client(socket);
        clients[client] = true;
        try
        {
            await JsonMessageSocket.ReceiveAsync(client.Socket, json => Dispatch(client, json), cancellationToken);
        }
        catch (Exception exception) when (exception is WebSocketException or OperationCanceledException or IOException)
        {
            logger.LogDebug(exception, "Client {Name} connection ended", client.Name);
        }
        finally
        {
            // The client is removed before its socket is disposed. ClientUnregistered is published
            // only for a client that registered with a non-empty name.
            clients.TryRemove(client, out _);
            socket.Dispose();
            if (!string.IsNullOrEmpty(client.Name))
            {
                logger.LogInformation("Client {Name} unregistered", client.Name);
                subscription.Publish(new ClientUnregistered { Name = client.Name });
            }
        }
    }

    /// <summary>
    /// A message without a Type is treated as type "" and logged as unknown. Any handler exception
    /// is logged, so one bad message does not end the connection.
    /// </summary>
    private void Dispatch(Client client, string json)
    {
        try
        {
            var type = JsonMessageSocket.ReadType(json) ?? string.Empty;
            if (requestHandlers.TryGetValue(type, out var handler))
            {
                handler(client, json);
            }
            else
            {
                logger.LogWarning("Client {Name} sent a message of unknown type {Type}", client.Name, type);
            }
        }
        catch (Exception exception)
        {
            logger.LogError(exception, "Handling a message from client {Name} failed", client.Name);
        }
    }

    /// <summary>
    /// Each send uses the client's own SendLock. Send failures are only logged, because the
    /// client's serving task removes it when its connection ends.
    /// </summary>
    private void Send(Client client, JsonMessage message)
    {
        try
        {
            JsonMessageSocket.Send(client.Socket, client.SendLock, message);
        }
        catch (Exception exception) when (exception is WebSocketException or ObjectDisposedException or IOException)
        {
            logger.LogDebug(exception, "Sending {Type} to client {Name} failed", message.Type, client.Name);
        }
    }

    /// <summary>
    /// Answers the HTTP upgrade request of a WebSocket client (RFC 6455 handshake); null when the
    /// request is not one.
    /// </summary>
    private static async Task<WebSocket?> AcceptWebSocketAsync(NetworkStream stream, CancellationToken cancellationToken)
    {
        // The header is read one byte at a time up to the blank line, so no byte after it is taken
        // from the stream that becomes the WebSocket. At 8192 characters, reading stops and
        // parsing continues with what was read.
        var head = new StringBuilder();
        var oneByte = new byte[1];
        while (!head.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal) && head.Length < 8192)
        {
            // If the peer closes before the header ends, there is no WebSocket.
            if (await stream.ReadAsync(oneByte, cancellationToken) == 0)
            {
                return null;
            }

            head.Append((char)oneByte[0]);
        }

        // Splits each header line at its first colon only and matches the header name without
        // regard to case.
        var key = head.ToString().Split("\r\n")
            .Select(line => line.Split(':', 2))
            .FirstOrDefault(parts => parts.Length == 2 && parts[0].Trim().Equals("Sec-WebSocket-Key", StringComparison.OrdinalIgnoreCase))?[1].Trim();
        if (key is null)
        {
            await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 400 Bad Request\r\nContent-Length: 0\r\n\r\n"), cancellationToken);
            return null;
        }

        // Per RFC 6455, the accept value is the Base64 of the SHA-1 of the client key followed by
        // WebSocketGuid.
        var accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + WebSocketGuid)));
        await stream.WriteAsync(Encoding.ASCII.GetBytes(
            $"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n"),
            cancellationToken);
        // KeepAliveInterval sets a 30-second keep-alive on the server-side socket.
        return WebSocket.CreateFromStream(stream, new WebSocketCreationOptions { IsServer = true, KeepAliveInterval = TimeSpan.FromSeconds(30) });
    }

    /// <summary>
    /// Name and Subscriptions stay empty until RegisterClient arrives. SendLock is a one-slot
    /// semaphore for this client's sends.
    /// </summary>
    private sealed class Client(WebSocket socket)
    {
        public WebSocket Socket { get; } = socket;
        public SemaphoreSlim SendLock { get; } = new(1, 1);
        public string Name { get; set; } = string.Empty;
        public HashSet<string> Subscriptions { get; set; } = [];
    }
}
