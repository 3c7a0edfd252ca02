using DisplayManagerCore.Defines;

namespace DisplayManagerCore.Features
{
    /// <summary>
    /// Display power on/off (MCCS power mode: 0x01 on, 0x04 off).
    /// </summary>
    public class PowerMode : VcpToggleFeature
    {
        public PowerMode(IFeatureDevice device) : base(device, FeatureName.PowerMode)
        {
        }
    }
}
