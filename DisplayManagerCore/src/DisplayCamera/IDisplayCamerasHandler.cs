using System.Collections.Generic;

namespace DisplayManagerCore.DisplayCamera
{
    /// <summary>
    /// Keeps the cameras built into a display.
    /// </summary>
    public interface IDisplayCamerasHandler
    {
        List<DisplayCamera> GetCameras();
    }
}
