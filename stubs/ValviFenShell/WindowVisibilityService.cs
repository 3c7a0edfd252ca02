// Stand-in for the WinUI window's visibility, because the app's window is a browser page here, which the
// server cannot hide or show; it only logs.
namespace ValviFen;

public sealed class WindowVisibilityService(ILogger<WindowVisibilityService> logger) : IWindowVisibilityService
{
    public void HideWindow() => logger.LogInformation("Window hidden");

    public void ShowWindow() => logger.LogInformation("Window shown");
}
