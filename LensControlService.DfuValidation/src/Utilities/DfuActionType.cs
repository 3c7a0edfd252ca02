/*
 * Device actions, detach and attach, passed to GetDevicesForForceCheckDfu.
 */
namespace LensControlService.Utilities;

public enum DfuActionType
{
    Detach,
    Attach
}
