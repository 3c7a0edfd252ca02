/*
 * Plain data describing an application to launch or watch: its executable, folder, arguments,
 * maker, running process and session, and how it is started.
 */
namespace LensControlService.MtrSettings.Monitor;

public class AppDetails
{
    public string FileName { get; set; }
    public string FileLocation { get; set; }
    public string Arguments { get; set; }
    public string Manufacturer { get; set; }
    public int ProcessId { get; set; }
    public int SessionId { get; set; }
    public string OriginalFileName { get; set; }
    /// <summary>
    /// A flags value, so modes are combined with |, as in OnKiosk | SingleInstance.
    /// </summary>
    public ApplicationStartMode StartMode { get; set; }
}
