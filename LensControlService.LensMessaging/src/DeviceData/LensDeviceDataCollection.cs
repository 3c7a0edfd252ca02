/*
 * Keeps an in-memory picture of the application, the optional host PC, the proxy agent and all
 * known devices and peripherals, and turns it into full state snapshots and one-at-a-time change
 * messages. Producers feed it through the Add*, Update* and ChangeConnectionState methods, and
 * every device change ends in ScheduleDeviceUpdate, which stores the record in devices and queues
 * its update type in updates. Consumers read DeviceInfoStateData for a snapshot or
 * NextDeviceInfoUpdate to drain the queue. Both throw until the proxy agent, application and
 * enumerated device list are present, plus the host PC on a room system, and that is also when
 * Ready is set. Links recorded with AddParent add adapter connections to a parent's updates and
 * let a disconnected peripheral mark its children offline.
 */
using System.Collections.Concurrent;
using LensControlService.CloudConnectivity.LensMessaging.DataModel;
using LensControlService.Events;
using LensControlService.ValnenexDeviceApi;
using LensControlService.Utilities;

namespace LensControlService.LensMessaging.DeviceData;

internal class LensDeviceDataCollection : ILensDeviceDataCollection
{
    /// <summary>
    /// Set by CheckReadiness the first time all readiness conditions hold, so callers can wait on
    /// it instead of catching the InvalidOperationException thrown by the two properties below.
    /// </summary>
    public ManualResetEventSlim Ready { get; } = new();

    /// <summary>
    /// Builds a fresh snapshot on every read and throws InvalidOperationException while the
    /// collection is not ready; reading it also purges devices whose REMOVED update was already
    /// sent.
    /// </summary>
    public List<DeviceInfoStateEntityData> DeviceInfoStateData
    {
        get
        {
            return CalculateDeviceInfoState();
        }
    }

    /// <summary>
    /// Each read dequeues one pending update, so reading it twice returns different results; null
    /// means nothing was queued or the queued device is no longer stored.
    /// </summary>
    public DeviceInfoUpdateData? NextDeviceInfoUpdate
    {
        get
        {
            ThrowIfNotReady();
            return CalculateNextDeviceInfoUpdate();
        }
    }

    public DeviceInfoStateEntityData? GetDevice(string deviceId)
    {
        // The devices map compares keys case-insensitively, so lowercasing the id here does not
        // change which entry is found.
        return devices.GetValueOrDefault(deviceId.ToLower());
    }

    public IEnumerable<DeviceInfoStateEntityData> GetApplicationAndConnectedDevices()
    {
        // ToList copies the values, so adding the application below does not touch the devices
        // map; the host PC is not included.
        var deviceInfoStates = devices.Values.ToList();

        if (application != null)
        {
            deviceInfoStates.Add(application);
        }

        return deviceInfoStates.Where(d => d.Connected);
    }

    /// <summary>
    /// Clears the proxy agent, application and host PC but not deviceListReceived or isRoomSystem,
    /// so readiness returns only after AddProxyAgent, AddApplication and, on a room system,
    /// AddHostPc are called again.
    /// </summary>
    public void Reset()
    {
        proxyAgent = string.Empty;
        proxyAgentId = string.Empty;
        proxyAgentVersion = string.Empty;
        application = null;
        hostPc = null;

        // ConcurrentDictionary.Values returns a snapshot, so removing entries inside this loop is
        // allowed.
        foreach (var device in devices.Values)
        {
            if (device.Connected == false)
            {
                // Disconnected devices are dropped from the store, the pending queue and the
                // update history together, so none of them is sent or purged later.
                devices.TryRemove(device.DeviceId, out _);
                updates.TryRemove(device.DeviceId, out _);
                mostRecentUpdate.TryRemove(device.DeviceId, out _);
            }
            else if (mostRecentUpdate.TryGetValue(device.DeviceId, out var update))
            {
                // Connected devices have their last update type queued again, so after a reset the
                // consumer receives each of them once more, for example ADDED for a device that
                // was added and never changed.
                updates[device.DeviceId] = update;
            }
        }
    }

    public void SetAsRoomSystem()
    {
        isRoomSystem = true;
    }

    public void AddProxyAgent(string name, string id, string version)
    {
        proxyAgent = name;
        proxyAgentId = id.ToLower();
        proxyAgentVersion = version;
        CheckReadiness();
    }

    public void AddApplication(DeviceInfoStateEntityData applicationData)
    {
        // The id is lowercased and capabilities, connections and device-specific info are emptied;
        // snapshots rebuild the application's connections from the device map each time.
        application = applicationData with { DeviceId = applicationData.DeviceId.ToLower(), Capabilities = [], Connections = new(), DeviceSpecificInfo = new(), Connected = true };
        CheckReadiness();
    }

    public void AddHostPc(DeviceInfoStateEntityData hostPcData)
    {
        // Unlike the application, the host PC keeps its DeviceSpecificInfo, which
        // CalculateHostPcData copies into each snapshot.
        hostPc = hostPcData with { DeviceId = hostPcData.DeviceId.ToLower(), Capabilities = [], Connections = [], Connected = true };
        CheckReadiness();
    }

    public void AddUserInfo(string subject, string mail, string userName, string fullName)
    {
        // An empty subject clears any stored user, so the application loses its user connection in
        // later snapshots; this method does not affect readiness.
        if (string.IsNullOrEmpty(subject))
        {
            userConnection = null;
            return;
        }

        userConnection = new Connection
        {
            Connected = true,
            To = subject,
            Mail = mail,
            FullName = fullName,
            UserName = userName,
            Protocol = "auth",
            TargetEntityType = "user",
            Via = [],
            Stats = new Stats { Type = "auth" }
        };
    }

    /// <summary>
    /// Every device change except a disconnect from ChangeConnectionState or a DFU-only change
    /// passes through here, so the rules below apply to enumerated updates, peripherals and setting
    /// changes alike.
    /// </summary>
    public void UpdateDevice(DeviceInfoStateEntityData device, string updateType)
    {
        var isUpdateAvailable = device.IsUpdateAvailable;
        var updateVersion = device.UpdateVersion;

        // An incoming record without an update version keeps the firmware-update fields already
        // stored, so a routine state change does not erase a pending update notice.
        if (string.IsNullOrEmpty(updateVersion) && devices.TryGetValue(device.DeviceId, out var existingDevice))
        {
            isUpdateAvailable = existingDevice.IsUpdateAvailable;
            updateVersion = existingDevice.UpdateVersion;
        }

        // Connections is the caller's own list, so adapter connections added below also appear in
        // the record that was passed in.
        var updatedDevice = device with
        {
            Capabilities = [],
            Connections = device.Connections,
            IsUpdateAvailable = isUpdateAvailable,
            UpdateVersion = updateVersion,
            Connected = updateType switch
            {
                "ADDED" => true,
                "CHANGED" => device.State is not DeviceState.OFFLINE,
                _ => false
            },
        };

        // Children are keyed by lowercase id; for each registered child an adapter connection is
        // added unless the record already has a connection to that child, so repeated updates do
        // not duplicate it.
        if (parentToChildren.TryGetValue(device.DeviceId.ToLower(), out var children))
        {
            foreach (var childId in children)
            {
                var childParentConnection = new Connection
                {
                    Connected = updatedDevice.Connected,
                    From = device.DeviceId,
                    To = childId,
                    TargetEntityType = "device",
                    Type = "adapter"
                };

                if (!updatedDevice.Connections.Any(c => c.To == childParentConnection.To))
                {
                    updatedDevice.Connections.Add(childParentConnection);
                }
            }
        }

        ScheduleDeviceUpdate(updatedDevice, updateType);
    }

    /// <summary>
    /// Converts one peripheral report into a device update for the peripheral and updates for the
    /// devices reported behind it.
    /// </summary>
    public void UpdatePeripheral(DeviceAttachedPeripheral device, string parentdDeviceId, bool isRemoved)
    {
        // The MAC address is the preferred id and the serial number the fallback; with neither the
        // report is ignored.
        var deviceId = string.IsNullOrEmpty(device.DeviceInfo.MacAddress) ? device.DeviceInfo.SerialNumber : device.DeviceInfo.MacAddress;
        if (string.IsNullOrEmpty(deviceId))
        {
            return;
        }

        // A peripheral reporting the parent's own id is skipped so a device is never linked to
        // itself.
        if (deviceId.Equals(parentdDeviceId, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var protocol = device.Connection switch
        {
            "IP LLN" => "IP",
            "A2B" => "A2B",
            _ => "Unknown",
        };
        // A removed peripheral always counts as disconnected, whatever its reported status.
        var connected = device.Status == "connected" && isRemoved is false;
        var updateType = "CHANGED";

        // Example: status connected, not removed and id not yet stored gives ADDED; the same
        // report once the id is stored gives CHANGED; a removal always gives REMOVED.
        if (isRemoved)
        {
            updateType = "REMOVED";
        }
        else if (connected && !devices.ContainsKey(deviceId))
        {
            updateType = "ADDED";
        }

        var deviceInfoStateEntityData = new DeviceInfoStateEntityData
        {
            DeviceType = device.DeviceType,
            DeviceId = deviceId,
            ProductName = device.DeviceInfo.ProductName,
            DeviceName = device.DeviceInfo.SystemName,
            SoftwareVersion = device.DeviceInfo.SoftwareVersion,
            DeviceSpecificInfo = new DeviceSpecificInfo
            {
                MacAddress = device.DeviceInfo.MacAddress,
                GenesSerialNumber = device.DeviceInfo.SerialNumber,
                ComponentVersions = new ComponentVersions()
            },
            ConnectionTypeToHostPc = protocol,
            State = connected ? DeviceState.ONLINE : DeviceState.OFFLINE,
            Connected = connected,
            Connections = isRemoved ? [] : [new Connection { Connected = connected, From = deviceId, To = parentdDeviceId, Protocol = protocol, TargetEntityType = "device", Via = [], Stats = new Stats() }],
            AdditionalViaDevices = connected ? [parentdDeviceId] : [],
        };

        // The peripheral is scheduled before its children are registered, so adapter connections
        // to newly attached children appear only on the peripheral's next update.
        UpdateDevice(deviceInfoStateEntityData, updateType);

        var attachedDevices = GetPeripheralAttachedDevices(device, deviceId, connected);
        UpdatePeripheralConnectedDevices(attachedDevices, deviceInfoStateEntityData, connected, updateType);
    }

    /// <summary>
    /// Connected: each attached device is registered under the peripheral and sent with the same
    /// update type. Disconnected: every child already registered is sent as disconnected.
    /// </summary>
    private void UpdatePeripheralConnectedDevices(List<DeviceInfoStateEntityData> attachedDevices, DeviceInfoStateEntityData parent, bool connected, string updateType)
    {
        if (connected)
        {
            attachedDevices.ForEach(i =>
            {
                AddParent(i.DeviceId, parent.DeviceId);
                UpdateDevice(i, updateType);
            });
        }
        else if (!connected && parentToChildren.TryGetValue(parent.DeviceId.ToLower(), out var children))
        {
            foreach (var childDeviceId in children)
            {
                // This bare record replaces the child's stored entry, so its names and versions
                // are lost until a later update supplies them again.
                var child = new DeviceInfoStateEntityData
                {
                    DeviceId = childDeviceId,
                    Connected = false
                };

                UpdateDevice(child, updateType);
            }
        }
    }

    private List<DeviceInfoStateEntityData> GetPeripheralAttachedDevices(DeviceAttachedPeripheral device, string deviceId, bool connected)
    {
        var result = new List<DeviceInfoStateEntityData>();
        foreach (var peripheralDevice in device.DeviceInfo.ConnectedDevices)
        {
            // Attached devices are identified only by serial number, so entries without one are
            // skipped.
            if (string.IsNullOrEmpty(peripheralDevice.SerialNumber))
            {
                continue;
            }

            var childDeviceInfoStateEntityData = new DeviceInfoStateEntityData
            {
                DeviceType = peripheralDevice.DeviceType,
                DeviceId = peripheralDevice.SerialNumber,
                ProductName = peripheralDevice.ProductName,
                DeviceName = peripheralDevice.SystemName,
                SoftwareVersion = peripheralDevice.SoftwareVersion,
                State = connected ? DeviceState.ONLINE : DeviceState.OFFLINE,
                Connected = connected,
                DeviceSpecificInfo = new DeviceSpecificInfo
                {
                    GenesSerialNumber = peripheralDevice.SerialNumber,
                    ComponentVersions = new ComponentVersions()
                },
                Connections = [new Connection { Connected = connected, From = peripheralDevice.SerialNumber, To = deviceId, Protocol = peripheralDevice.ConnectionType, TargetEntityType = "device", Via = [], Stats = new Stats() }],
                AdditionalViaDevices = connected ? [deviceId] : [],
            };

            result.Add(childDeviceInfoStateEntityData);
        }

        return result;
    }

    public bool TryUpdateConnectedDeviceDfuInformation(string deviceId, bool isUpdateAvailable, string updateVersion)
    {
        // Only known, connected devices are updated; false tells the caller nothing was queued.
        if (!devices.TryGetValue(deviceId, out var device) || !device.Connected)
        {
            return false;
        }

        // This bypasses UpdateDevice, so Connected and connections stay as stored and an empty
        // version replaces the stored one instead of being ignored.
        var updatedDevice = device with { IsUpdateAvailable = isUpdateAvailable, UpdateVersion = updateVersion };
        ScheduleDeviceUpdate(updatedDevice, "CHANGED");
        return true;
    }

    /// <summary>
    /// Current record per device id; lookups ignore case.
    /// </summary>
    private readonly ConcurrentDictionary<string, DeviceInfoStateEntityData> devices = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Last update type ever scheduled per device, kept after sending; Reset uses it to queue
    /// updates again and the snapshot uses it to purge removed devices.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> mostRecentUpdate = new();
    /// <summary>
    /// Pending update types waiting for NextDeviceInfoUpdate; at most one per device, and a newer
    /// type replaces an unsent one, so ADDED followed by CHANGED before a read is sent only as
    /// CHANGED.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> updates = new();
    /// <summary>
    /// Lowercase parent id to the lowercase ids of devices attached behind it.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConcurrentBag<string>> parentToChildren = new();
    private string proxyAgentId = string.Empty;
    private string proxyAgentVersion = string.Empty;
    private string proxyAgent = string.Empty;

    /// <summary>
    /// Becomes true after the first enumerated list; later lists are ignored.
    /// </summary>
    private bool deviceListReceived;
    /// <summary>
    /// On a room system readiness also needs the host PC, and device connections point to it
    /// instead of the application.
    /// </summary>
    private bool isRoomSystem;
    private DeviceInfoStateEntityData? application;
    private DeviceInfoStateEntityData? hostPc;
    private Connection? userConnection;

    private void ScheduleDeviceUpdate(DeviceInfoStateEntityData device, string updateType)
    {
        // The three maps are written in this order, so the record exists in devices by the time
        // its update type can be dequeued.
        devices[device.DeviceId] = device;
        updates[device.DeviceId] = updateType;
        mostRecentUpdate[device.DeviceId] = updateType;
    }

    public void AddEnumeratedDevices(DevicesEnumerated devicesEnumerated)
    {
        // Only the first enumerated list is taken; later lists are ignored.
        if (deviceListReceived)
        {
            return;
        }

        foreach (var deviceData in devicesEnumerated.DevicesProperties)
        {
            var deviceInfo = new DeviceInfoStateEntityData
            {
                HardwareModel = string.Empty,
                DeviceType = string.Empty,
                DeviceId = deviceData.LensDeviceId,
                ProductId = deviceData.LensProductId,
                ProductName = deviceData.ProductName,
                DeviceName = deviceData.ProductName,
                Manufacturer = deviceData.ManufacturerName,
                VendorId = deviceData.Vid,
                SoftwareVersion = deviceData.FirmwareVersion,
                DeviceSpecificInfo = new DeviceSpecificInfo
                {
                    BuildCode = deviceData.BuildCode,
                    ComponentVersions = new ComponentVersions
                    {
                        Base = deviceData.FirmwareComponents.Base,
                        Bluetooth = deviceData.FirmwareComponents.Bluetooth,
                        Headset = deviceData.FirmwareComponents.Headset,
                        Pic = deviceData.FirmwareComponents.Pic,
                        Tuning = deviceData.FirmwareComponents.Tuning,
                        Usb = deviceData.FirmwareComponents.Usb,
                    },
                    GenesSerialNumber = deviceData.SerialNumber,
                    HeadsetType = "0",
                    ModelId = deviceData.Pid,
                    TattooSerialNumber = deviceData.TattooSerialNumber,
                    Type = string.Empty,
                    VersionHash = string.Empty,
                    MacAddress = deviceData.MacAddress,
                },
                Capabilities = [],
                Connections = [],
                Connected = deviceData.Attached,
            };

            // Enumerated devices are stored directly without queuing updates, so they show up in
            // snapshots but not as change messages.
            devices[deviceInfo.DeviceId] = deviceInfo;
        }

        deviceListReceived = true;
        CheckReadiness();
    }

    private void ThrowIfNotReady()
    {
        if (!CheckReadiness())
        {
            throw new InvalidOperationException("Collection is not ready yet!");
        }
    }

    /// <summary>
    /// Checked after each Add* call and before each read, so Ready is set by whichever call
    /// completes the last requirement.
    /// </summary>
    private bool CheckReadiness()
    {
        var ready = !string.IsNullOrWhiteSpace(proxyAgentId)
            && !string.IsNullOrWhiteSpace(proxyAgentVersion)
            && application != null
            && deviceListReceived;

        if (isRoomSystem)
        {
            ready &= hostPc != null;
        }

        if (ready)
        {
            Ready.Set();
        }

        return ready;
    }

    private List<DeviceInfoStateEntityData> CalculateDeviceInfoState()
    {
        ThrowIfNotReady();
        var deviceInfoStates = new List<DeviceInfoStateEntityData>();

        // The application comes first, then the host PC on a room system, then connected devices.
        if (CalculateApplicationData() is { } applicationData)
        {
            deviceInfoStates.Add(applicationData);
        }

        if (isRoomSystem && CalculateHostPcData() is { } hostPcData)
        {
            deviceInfoStates.Add(hostPcData);
        }

        // Devices whose last update was REMOVED and has already been sent are purged from the store
        // before the snapshot, so they are neither listed nor linked.
        foreach (var (deviceId, update) in mostRecentUpdate)
        {
            if (update == "REMOVED" && !updates.ContainsKey(deviceId))
            {
                devices.TryRemove(deviceId, out _);
            }
        }

        // Only connected devices are listed; the connections list is copied so adding the
        // application or host PC link does not change the stored record.
        foreach (var deviceInfoState in devices.Where(d => d.Value.Connected).Select(d => d.Value))
        {
            var updatedDeviceInfoState = deviceInfoState with
            {
                ProxyAgent = proxyAgent,
                ProxyAgentId = proxyAgentId,
                ProxyAgentVersion = proxyAgentVersion,
                Connections = new List<Connection>(deviceInfoState.Connections)
            };

            if (isRoomSystem)
            {
                updatedDeviceInfoState.Connections.Add(new Connection
                {
                    Connected = deviceInfoState.Connected,
                    From = deviceInfoState.DeviceId,
                    To = hostPc?.DeviceId,
                    TargetEntityType = "device",
                    Protocol = deviceInfoState.ConnectionTypeToHostPc,
                    Stats = new Stats { Type = deviceInfoState.ConnectionTypeToHostPc },
                    Via = []
                });
            }
            else
            {
                updatedDeviceInfoState.Connections.Add(new Connection
                {
                    Connected = deviceInfoState.Connected,
                    From = deviceInfoState.DeviceId,
                    To = application?.DeviceId,
                    TargetEntityType = "application",
                    Stats = new Stats(),
                    Via = []
                });
            }

            deviceInfoStates.Add(updatedDeviceInfoState);
        }

        return deviceInfoStates;
    }

    private DeviceInfoUpdateData? CalculateNextDeviceInfoUpdate()
    {
        // The dictionary does not define key order, so pending updates are not sent in the order
        // they were scheduled.
        var deviceId = updates.Keys.FirstOrDefault();
        if (deviceId is null)
        {
            return null;
        }

        // If another reader took this key first, TryRemove fails and null is returned even though
        // other updates may still be pending.
        if (!updates.TryRemove(deviceId, out var updateType))
        {
            return null;
        }

        // An update whose device was removed from the store is dropped here, because its queue
        // entry was already removed above.
        if (!devices.TryGetValue(deviceId, out var deviceInfoState))
        {
            return null;
        }


        var updateData = new DeviceInfoUpdateData
        {
            DeviceId = deviceInfoState.DeviceId,
            VendorId = deviceInfoState.VendorId,
            DeviceType = deviceInfoState.DeviceType,
            Manufacturer = deviceInfoState.Manufacturer,
            ProductId = deviceInfoState.ProductId,
            ProductName = deviceInfoState.ProductName,
            DeviceName = deviceInfoState.DeviceName,
            SoftwareVersion = deviceInfoState.SoftwareVersion,
            IsUpdateAvailable = deviceInfoState.IsUpdateAvailable,
            UpdateVersion = deviceInfoState.UpdateVersion,

            UpdateType = updateType,
            Connected = deviceInfoState.Connected,
            ProxyAgent = proxyAgent,
            ProxyAgentId = proxyAgentId,
            ProxyAgentVersion = proxyAgentVersion,
            Capabilities = [],
            Connections = new List<Connection>(deviceInfoState.Connections),
            DeviceSpecificInfo = deviceInfoState.DeviceSpecificInfo != null ? new DeviceSpecificInfo(deviceInfoState.DeviceSpecificInfo) : null,
        };

        if (isRoomSystem)
        {
            // Example: a peripheral ADDED on a room system with AdditionalViaDevices [P] gets an
            // application link via [P, host PC] and a host PC link via [P]; other update types get
            // only the host PC link.
            if (updateType == "ADDED")
            {
                updateData.Connections.Add(new Connection
                {
                    Connected = deviceInfoState.Connected,
                    From = deviceInfoState.DeviceId,
                    To = application?.DeviceId,
                    TargetEntityType = "application",
                    Stats = new Stats(),
                    Via = deviceInfoState.AdditionalViaDevices?.Append(hostPc?.DeviceId)?.ToList() ?? [hostPc?.DeviceId]
                });

                updateData.Connections.Add(new Connection
                {
                    Connected = deviceInfoState.Connected,
                    From = deviceInfoState.DeviceId,
                    To = hostPc?.DeviceId,
                    TargetEntityType = "device",
                    Protocol = deviceInfoState.ConnectionTypeToHostPc,
                    Stats = new Stats { Type = deviceInfoState.ConnectionTypeToHostPc },
                    Via = deviceInfoState.AdditionalViaDevices?.Select(d => d)?.ToList() ?? []
                });
            }
            else
            {
                updateData.Connections.Add(new Connection
                {
                    Connected = deviceInfoState.Connected,
                    From = deviceInfoState.DeviceId,
                    To = hostPc?.DeviceId,
                    TargetEntityType = "device",
                    Protocol = deviceInfoState.ConnectionTypeToHostPc,
                    Stats = new Stats { Type = deviceInfoState.ConnectionTypeToHostPc },
                    Via = deviceInfoState.AdditionalViaDevices?.Select(d => d)?.ToList() ?? []
                });

            }

        }
        else
        {
            updateData.Connections.Add(new Connection
            {
                Connected = deviceInfoState.Connected,
                From = deviceInfoState.DeviceId,
                To = application?.DeviceId,
                TargetEntityType = "application",
                Stats = new Stats(),
                Via = deviceInfoState.AdditionalViaDevices?.Select(d => d)?.ToList() ?? []
            });
        }

        return updateData;
    }

    private DeviceInfoStateEntityData? CalculateApplicationData()
    {
        // Without an application no entry is produced, though CalculateDeviceInfoState is reached
        // only when readiness already requires one.
        if (application == null)
        {
            return null;
        }

        var infoState = application with
        {
            ProxyAgent = proxyAgent,
            ProxyAgentId = proxyAgentId,
            ProxyAgentVersion = proxyAgentVersion,
            Connections = CalculateApplicationConnections(),
            DeviceSpecificInfo = null,
            Capabilities = [],
        };

        return infoState;
    }

    private DeviceInfoStateEntityData? CalculateHostPcData()
    {
        if (hostPc == null)
        {
            return null;
        }

        var infoState = hostPc with
        {
            ProxyAgent = proxyAgent,
            ProxyAgentId = proxyAgentId,
            ProxyAgentVersion = proxyAgentVersion,
            Connections = CalculateHostPcConnections(),
            DeviceSpecificInfo = new DeviceSpecificInfo(hostPc.DeviceSpecificInfo),
            Capabilities = [],
        };

        return infoState;
    }

    private List<Connection> CalculateApplicationConnections()
    {
        // On a room system the application's first link is to the host PC, which is always
        // reported as connected.
        var connections = isRoomSystem ? new List<Connection> { new Connection { Connected = true, From = application?.DeviceId, To = hostPc?.DeviceId, TargetEntityType = "device" } } : [];
        if (userConnection != null)
        {
            // The stored user connection gets this application's id as its source.
            var userConnectionForApp = userConnection with { From = application?.DeviceId, Via = userConnection.Via, Stats = userConnection.Stats };
            connections.Add(userConnectionForApp);
        }

        // Every stored device is linked, connected or not, each with its own Connected flag; on a
        // room system the link is via the host PC.
        foreach (var (deviceId, device) in devices)
        {
            connections.Add(new Connection { Connected = device.Connected, From = application?.DeviceId, To = device.DeviceId, TargetEntityType = "device", Stats = new Stats(), Via = isRoomSystem ? [hostPc?.DeviceId] : [] });
        }

        return connections;
    }

    private List<Connection> CalculateHostPcConnections()
    {
        // The host PC always links to the application first, then to every stored device using
        // that device's host connection type.
        var connections = new List<Connection> { new Connection { Connected = true, From = hostPc?.DeviceId, To = application?.DeviceId, TargetEntityType = "application" } };
        foreach (var (deviceId, device) in devices)
        {
            connections.Add(new Connection { Connected = device.Connected, From = hostPc?.DeviceId, To = device.DeviceId, Protocol = device.ConnectionTypeToHostPc, TargetEntityType = "device", Stats = new Stats { Type = device.ConnectionTypeToHostPc }, Via = [] });
        }

        return connections;
    }

    public void SendDeviceInfoUpdateMessageWithUpdatedSettings(DeviceSettingsRead settingList, string lensDeviceId)
    {
        // An empty settings read does nothing; so does an unknown device id.
        if (!settingList.Settings.Any())
        {
            return;
        }

        var device = GetDevice(lensDeviceId);
        if (device == null)
        {
            return;
        }

        var updatedSwVersion = GetSettingStringValue(settingList, "Device Info Version SW");
        var updatedAddress = GetSettingStringValue(settingList, LensControlService.Utilities.DeviceStructures.DevicePropertyNames.Ipv4AddrPropName);

        // A missing or blank value falls back to the stored one, so only settings actually
        // returned can cause a change.
        updatedSwVersion = string.IsNullOrWhiteSpace(updatedSwVersion) ? device.SoftwareVersion : updatedSwVersion;
        updatedAddress = string.IsNullOrWhiteSpace(updatedAddress) ? device.DeviceSpecificInfo?.Ipv4Address : updatedAddress;

        // When neither the software version nor the IPv4 address differs, no update is queued.
        if (device.SoftwareVersion == updatedSwVersion && device.DeviceSpecificInfo?.Ipv4Address == updatedAddress)
        {
            return;
        }

        var updatedDevice = device with
        {
            SoftwareVersion = string.IsNullOrWhiteSpace(updatedSwVersion) ? device.SoftwareVersion : updatedSwVersion,
            DeviceSpecificInfo = device.DeviceSpecificInfo is null ? null : device.DeviceSpecificInfo with
            {
                Ipv4Address = string.IsNullOrWhiteSpace(updatedAddress) ? device.DeviceSpecificInfo.Ipv4Address : updatedAddress,
            }
        };

        // Queued as CHANGED through UpdateDevice, so Connected is recomputed from the stored
        // State.
        UpdateDevice(updatedDevice, "CHANGED");
    }

    /// <summary>
    /// Returns the first setting whose name matches ignoring case and whose value is not blank; no
    /// match or any exception gives an empty string.
    /// </summary>
    private static string GetSettingStringValue(DeviceSettingsRead settingsList, string prop)
    {
        try
        {
            if (settingsList.Settings.Any() is false)
            {
                return string.Empty;
            }

            foreach (var setting in settingsList.Settings)
            {
                if (string.Equals(setting.Name, prop, StringComparison.InvariantCultureIgnoreCase))
                {
                    if (!string.IsNullOrWhiteSpace(setting?.ValueString))
                    {
                        return setting.ValueString;
                    }
                }
            }
        }
        catch (Exception)
        {
            return string.Empty;
        }

        return string.Empty;
    }

    public void ChangeConnectionState(bool connected)
    {
        foreach (var deviceState in devices.Values)
        {
            // On reconnect, devices with no connected link are left unchanged.
            if (connected && !deviceState.Connections.Any(c => c.Connected))
            {
                continue;
            }
            else if (connected)
            {
                // UpdateDevice recomputes Connected from State for CHANGED, so a device whose
                // State is OFFLINE stays disconnected despite the true set here.
                UpdateDevice(deviceState with { Connected = connected }, "CHANGED");
            }
            else
            {
                // On disconnect every device is marked disconnected directly, skipping
                // UpdateDevice, so its connections and update fields stay as stored.
                ScheduleDeviceUpdate(deviceState with { Connected = connected }, "CHANGED");
            }
        }
    }

    public void AddParent(string childDeviceId, string parentDeviceId)
    {
        // Both ids are lowercased to match the lookup in UpdateDevice and
        // UpdatePeripheralConnectedDevices.
        childDeviceId = childDeviceId.ToLower();
        parentDeviceId = parentDeviceId.ToLower();
        var children = parentToChildren.GetOrAdd(parentDeviceId, _ => new ConcurrentBag<string>());

        // A child already listed under this parent is not added twice.
        if (!children.Contains(childDeviceId))
        {
            children.Add(childDeviceId);
        }
    }

    public void RemoveParent(string childDeviceId)
    {
        foreach (var (parentId, children) in parentToChildren)
        {
            if (children.Contains(childDeviceId))
            {
                // The parent's bag is rebuilt without the child; a parent left with no children
                // keeps its empty entry.
                parentToChildren[parentId] = new ConcurrentBag<string>(children.Where(c => c != childDeviceId));
            }
        }
    }
}
