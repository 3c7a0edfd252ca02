/*
 * Enumerates the client contexts; Unknown comes first, so it is the enum's default value.
 */
namespace LensControlService.Interfaces.ClientContext;

public enum Context
{
    Unknown,
    Vanilla,
    MtrApp,
    ZoomApp,
    PCRoom,
    LensDesktop,
    Mac,
    StandaloneDFU
}
