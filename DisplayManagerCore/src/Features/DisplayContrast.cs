using DisplayManagerCore.Defines;

namespace DisplayManagerCore.Features
{
    /// <summary>
    /// Contrast feature on a 0 to 100 scale, through the display's VCP code for it.
    /// </summary>
    public class DisplayContrast : VcpLevelFeature
    {
        public DisplayContrast(IFeatureDevice device) : base(device, FeatureName.Contrast)
        {
        }
    }
}
