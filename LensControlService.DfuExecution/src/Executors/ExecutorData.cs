using LensControlService.Utilities;

namespace LensControlService.Executors;

/// <summary>
/// A DFU executor: the program, bundled under the service's eDfu folder, that flashes the
/// firmware of the devices of one DFU protocol.
/// </summary>
public class ExecutorData
{
    public string FileName { get; set; } = string.Empty;

    /// <summary>
    /// The executor of a protocol, e.g. "SteelDriveDfuExecutor.exe" (no extension off Windows);
    /// null for a device that has no DFU protocol.
    /// </summary>
    public static ExecutorData? ForProtocol(DeviceDfuProtocol protocol) =>
        protocol == DeviceDfuProtocol.None
            ? null
            : new ExecutorData { FileName = $"{protocol}Executor{(OperatingSystem.IsWindows() ? ".exe" : string.Empty)}" };
}
