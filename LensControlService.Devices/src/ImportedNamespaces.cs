// DevicesBackgroundService imports these namespaces but uses nothing from them.
namespace LensControlService.LogExtensions
{
}

namespace LensControlService.Events.Devices.FirmwareUpdates
{
}
