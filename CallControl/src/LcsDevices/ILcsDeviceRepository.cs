/*
 * Holds the device list built from LensControlService messages. SetDevices loads a full list, then
 * attach, detach and update messages change individual entries.
 */
using LensControlService.LensServiceApi.Messages;
using System.Collections.Generic;

namespace CallControl.LcsDevices;

public interface ILcsDeviceRepository
{
    bool Any();
    IEnumerable<Device> GetDevices();
    void Reset();
    void SetDevices(DeviceList deviceList);
    void AddDevice(DeviceAttached deviceAttached);
    void RemoveDevice(DeviceDetached deviceDetached);
    void UpdateDevice(DeviceUpdated deviceUpdated);
}
