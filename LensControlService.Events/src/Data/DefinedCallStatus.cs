/*
 * Fixed lowercase string values for a call's status: unknown, started, stopped or connected.
 */
namespace LensControlService.Events.Data;

public static class DefinedCallStatus
{
    public const string Unknown = "unknown";
    public const string Started = "started";
    public const string Stopped = "stopped";
    public const string Connected = "connected";
}
