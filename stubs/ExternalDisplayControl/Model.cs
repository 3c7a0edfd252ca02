// Stand-in for the display vendor's SDK (a device SDK not served by any package registry): the model objects
// DisplayManagerCore reads.
using HP.ExternalDisplayControl.Enumerations;
using System.Collections.Generic;

namespace HP.ExternalDisplayControl.Model
{
    /// <summary>
    /// One capability of the display: a VCP code and, for a code with named values, the values it takes.
    /// </summary>
    public class VCPMasterFeature
    {
        public VCPMasterFunction MasterFeature { get; set; }
        public List<VCPSubFunction> SubFeatures { get; set; }
    }

    public class MonitorInfo
    {
        public FirmwareInfo FirmwareInfo { get; set; }
    }

    public class FirmwareInfo
    {
        public string HWRevision { get; set; }
    }
}

namespace HP.ExternalDisplayControl.Model.Camera
{
    /// <summary>
    /// A camera (UVC) property: its range, step and current value.
    /// </summary>
    public class CameraPropertyValues
    {
        public int Minimum { get; set; }
        public int Maximum { get; set; }
        public int SteppingDelta { get; set; }
        public int CurrentValue { get; set; }
    }
}

// DisplayManagerCore imports these namespaces of the SDK but uses no member of them; one internal type each
// lets its using lines resolve.
namespace HP.ExternalDisplayControl.Exceptions { internal static class NamespaceMarker { } }
namespace HP.ExternalDisplayControl.Extensions { internal static class NamespaceMarker { } }
namespace HP.ExternalDisplayControl.Utility.Win.Devices { internal static class NamespaceMarker { } }
