/*
 * Keeps a thread-safe list of devices reported by the lens service that can take call control.
 * SetDevices replaces the list from a full snapshot, AddDevice and UpdateDevice replace one entry
 * by DeviceId, and RemoveDevice drops one. Every public method takes the same lock, and GetDevices
 * hands out a copy. A device is kept only when it is Online and passes IsSupportedDevice, which
 * accepts any device with a Bluetooth address and otherwise needs a serial number plus a known
 * vendor and product ID.
 */
using System.Globalization;
using LensControlService.LensServiceApi.Messages;
using LensControlService.Utilities;
using Microsoft.Extensions.Logging;
using Device = LensControlService.LensServiceApi.Messages.Device;

namespace CallControl.LcsDevices;

public sealed class LcsDeviceRepository : ILcsDeviceRepository
{
    /// <summary>
    /// Compared with the int parsed from the hex Vid string, so a Vid of "3F0" matches this
    /// constant.
    /// </summary>
    private const int HpVid         = 0x3f0;
    private const int NorsafenVid      = 0x47F;

    /// <summary>
    /// Product IDs allowed when the vendor ID is HpVid or NorsafenVid. Values are hex, matching how
    /// Vid and Pid are parsed.
    /// </summary>
    private static readonly HashSet<int> supportedDevicePids = new HashSet<int>
    {
        0x1C2,
        0x2C2,
        0x3C2,
        0x4C2,
        0x5C2,
        0x5C8,
        0x6C5,
        0x6C8,
        0x4317,
        0x4315,
        0xC053,
        0xC054,
        0x430B,
        0x430D,
        0x430A,
        0x430C
    };

    /// <summary>
    /// Holds only devices that passed the Online and support checks; it can hold two entries with
    /// one DeviceId if a snapshot repeats it, since SetDevices does not deduplicate.
    /// </summary>
    private readonly List<Device> serviceDeviceList;
    /// <summary>
    /// Guards serviceDeviceList; every public method holds it for its whole body, logging included.
    /// </summary>
    private readonly object serviceDeviceListLock;
    private ILogger<LcsDeviceRepository> _logger;

    public LcsDeviceRepository(ILogger<LcsDeviceRepository> logger)
    {
        _logger = logger;
        serviceDeviceList = new List<Device>();
        serviceDeviceListLock = new object();
    }

    /// <summary>
    /// True once any supported Online device is held; false after Reset or an empty snapshot.
    /// </summary>
    public bool Any()
    {
        lock (serviceDeviceListLock)
        {
            return serviceDeviceList.Count > 0;
        }
    }

    /// <summary>
    /// Empties the list without logging; a later SetDevices or AddDevice refills it.
    /// </summary>
    public void Reset()
    {
        lock (serviceDeviceListLock)
        {
            serviceDeviceList.Clear();
        }
    }

    public IEnumerable<Device> GetDevices()
    {
        lock (serviceDeviceListLock)
        {
            // The read-only wrapper is over a copy taken under the lock, so enumerating it after
            // the lock is released does not race with later changes.
            return new List<Device>(serviceDeviceList).AsReadOnly();
        }
    }

    /// <summary>
    /// Replaces the whole list under one lock, so GetDevices sees either the old or the new set,
    /// never a mix. An empty Devices list leaves the repository empty.
    /// </summary>
    public void SetDevices(DeviceList deviceList)
    {
        lock (serviceDeviceListLock)
        {
            serviceDeviceList.Clear();

            foreach (var item in deviceList.Devices)
            {
                var deviceState = item.State;
                var productName = item.ProductName;
                var systemName = item.SystemName;
                var attached = item.Attached;
                // Null Bluetooth address and serial number become empty strings only for logging;
                // IsSupportedDevice reads the originals from item.
                var btMacAddress = item.BluetoothAddress ?? "";
                var serialNumber = item.SerialNumber ?? "";

                // Checking IsEnabled first skips building the argument array when Information
                // logging is off.
                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation("Name: \"{@devName}\" SystemName: \"{@devSystemName}\" DeviceId: \"{@devItemDeviceId}\" State: \"{@devState}\" Is Attached: \"{@devAttached}\" btMacAddress: \"{@btMacAddress}\" serialNumber: \"{@devSerialNumber}\"",
                        productName,
                        systemName,
                        item.DeviceId,
                        deviceState,
                        attached,
                        btMacAddress,
                        serialNumber);
                }

                // A snapshot entry is kept only if it is attached, Online and supported.
                // Add and update skip the Attached check.
                if (attached && deviceState == DeviceState.Online && IsSupportedDevice(item))
                {
                    serviceDeviceList.Add(item);

                    if (_logger.IsEnabled(LogLevel.Information))
                    {
                        _logger.LogInformation("Device added Name: \"{@devName}\" SystemName: \"{@devSystemName}\" DeviceId: \"{@devItemDeviceId}\"",
                            productName,
                            systemName,
                            item.DeviceId);
                    }
                }
            }
        }
    }

    public void UpdateDevice(DeviceUpdated deviceUpdated)
    {
        lock (serviceDeviceListLock)
        {
            var device = deviceUpdated.Device;
            var deviceState = device.State;
            var productName = device.ProductName;
            var systemName = device.SystemName;
            var attached = device.Attached;
            var btMacAddress = device.BluetoothAddress ?? "";
            var serialNumber = device.SerialNumber ?? "";

            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("Received Device Update Message: Name: \"{@devName}\" SystemName: \"{@devSystemName}\" DeviceId: \"{@devItemDeviceId}\" State: \"{@devState}\" Is Attached: \"{@devAttached}\"  btMacAddress: \"{@btMacAddress}\" serialNumber: \"{@devSerialNumber}\"",
                    productName,
                    systemName,
                    device.DeviceId,
                    deviceState,
                    attached,
                    btMacAddress,
                    serialNumber);
            }

            // The existing entry for this DeviceId is dropped before the state check, so an update
            // to a non-Online state removes the device. Example: a held device updated to an
            // offline state leaves the list one shorter and logs a warning.
            var removedDevices = serviceDeviceList.RemoveAll(item => item.DeviceId == device.DeviceId);

            if (removedDevices != 0 && _logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("Removed {@devicesRemoved} entries on device update from device list for device '{@devItemSystemName}' with id: '{@devItemDeviceId}'.",
                    removedDevices,
                    device.SystemName,
                    device.DeviceId);
            }

            // Re-adds the new device object, so the list holds the latest copy from the update
            // rather than the old one.
            if (deviceState == DeviceState.Online)
            {
                if (IsSupportedDevice(device))
                {
                    serviceDeviceList.Add(device);
                }
                else
                {
                    if (_logger.IsEnabled(LogLevel.Information))
                    {
                        _logger.LogInformation(@$"Device {device.SystemName} is not supported!");
                    }
                }
            }
            else
            {
                if (_logger.IsEnabled(LogLevel.Warning))
                {
                    _logger.LogWarning($"Device {device.SystemName} is in state {deviceState} which does not allow call control support!");
                }
            }
        }
    }

    /// <summary>
    /// Same replace-by-DeviceId flow as UpdateDevice, so a repeated attach for a device already
    /// held replaces it instead of adding a second entry.
    /// </summary>
    public void AddDevice(DeviceAttached deviceAttached)
    {
        lock (serviceDeviceListLock)
        {
            var device = deviceAttached.Device;
            var deviceState = device.State;
            var productName = device.ProductName;
            var systemName = device.SystemName;
            var attached = device.Attached;
            var btMacAddress = device.BluetoothAddress ?? string.Empty;
            var serialNumber = device.SerialNumber ?? string.Empty;

            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("Received Device Attached Message: Name: \"{@devName}\" SystemName: \"{@devSystemName}\" DeviceId: \"{@devItemDeviceId}\" State: \"{@devState}\" Is Attached: \"{@devAttached}\"  btMacAddress: \"{@btMacAddress}\" serialNumber: \"{@devSerialNumber}\"",
                    productName,
                    systemName,
                    device.DeviceId,
                    deviceState,
                    attached,
                    btMacAddress,
                    serialNumber);
            }

            var removedDevices = serviceDeviceList.RemoveAll(item => item.DeviceId == device.DeviceId);

            if (removedDevices != 0 && _logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("Removed {@devicesRemoved} entries on device attached from device list for device '{@devItemSystemName}' with id: '{@devItemDeviceId}'.",
                    removedDevices,
                    device.SystemName,
                    device.DeviceId);
            }

            if (deviceState == DeviceState.Online)
            {
                if (IsSupportedDevice(device))
                {
                    serviceDeviceList.Add(device);
                }
                else
                {
                    if (_logger.IsEnabled(LogLevel.Information))
                    {
                        _logger.LogInformation(@$"Device {device.SystemName} is not supported!");
                    }
                }
            }
            else
            {
                if (_logger.IsEnabled(LogLevel.Warning))
                {
                    _logger.LogWarning($"Device {device.SystemName} is in state {deviceState} which does not allow call control support!");
                }
            }
        }
    }

    /// <summary>
    /// Removes every entry with the given DeviceId; an ID not held changes nothing and is only
    /// logged.
    /// </summary>
    public void RemoveDevice(DeviceDetached deviceDetached)
    {
        lock (serviceDeviceListLock)
        {
            var devId = deviceDetached.DeviceId;

            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("Received Device Detached Message - removing from device list DeviceId: \"{@devId}\"",
                    devId);
            }

            serviceDeviceList.RemoveAll(item => item.DeviceId == devId);
        }
    }
    
    /// <summary>
    /// Checks in order: a Bluetooth address alone is enough; otherwise a serial number,
    /// hex-parsable Vid and Pid, a known vendor and a listed product are all required.
    /// </summary>
    private static bool IsSupportedDevice(LensControlService.LensServiceApi.Messages.Device device)
    {
        if (!string.IsNullOrEmpty(device.BluetoothAddress))
        {
            return true;
        }
        
        if(string.IsNullOrEmpty(device.SerialNumber))
        {
            return false;
        }
        
        // HexNumber takes no 0x prefix, so "0x3F0" fails and the device is rejected while "3F0"
        // parses to 0x3F0; a null Vid also fails here.
        if (!int.TryParse(device.Vid, NumberStyles.HexNumber, null, out var vid))
        {
            return false;
        }

        if (!int.TryParse(device.Pid, NumberStyles.HexNumber, null, out var pid))
        {
            return false;
        }
        
        // Example: Vid "47F" and Pid "C053" give 0x47F and 0xC053, which match a vendor constant
        // and a listed product, so the device is supported; any other vendor returns false
        // whatever its product.
        return vid switch
        {
            HpVid or NorsafenVid => supportedDevicePids.Contains(pid),
            _ => false
        };
    }
}
