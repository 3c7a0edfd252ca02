using LensControlService.Utilities.Device;

namespace LensControlService.CloudConnectivity.GraphQl.DataModel;

/// <summary>
/// The answer of the firmware rules query: the product's software releases of one firmware
/// version, each with the rules document of its build.
/// </summary>
public class FirmwareMetadataRulesResponse
{
    public RulesHardwareProduct? HardwareProduct { get; set; }

    public class RulesHardwareProduct
    {
        public RulesSoftwareReleases? SoftwareReleases { get; set; }
    }

    public class RulesSoftwareReleases
    {
        public List<RulesReleaseEdge>? Edges { get; set; }
    }

    public class RulesReleaseEdge
    {
        public RulesRelease? Node { get; set; }
    }

    public class RulesRelease
    {
        public RulesProductBuild? ProductBuild { get; set; }
    }

    public class RulesProductBuild
    {
        public BuildRules? Rules { get; set; }
    }

    public class BuildRules
    {
        public RulesDocument? Document { get; set; }
    }

    public class RulesDocument
    {
        public List<RulesComponent> Components { get; set; } = [];
    }

    /// <summary> A component of the build; a language pack names its language. </summary>
    public class RulesComponent
    {
        public LanguageCode LanguageId { get; set; }
    }
}
