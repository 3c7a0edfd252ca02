using System.Collections.Generic;

namespace LensControlService.Interfaces.Configuration;

/// <summary>
/// Install, data and log folders and upgrade codes, bound from the "Constants" section that the
/// service's Program computes at start.
/// </summary>
public class ConstantsOptions
{
    /// <summary>
    /// Product ids whose firmware updates never follow the implicit (cloud) policy. No product is
    /// listed.
    /// </summary>
    public static readonly HashSet<string> PidsToIgnoreImplicitPolicy = [];

    public string ValnenexParentFolder { get; set; }
    public string MacOsLibraryApplicationSupportPath { get; set; }
    public string MacOSLibraryApplicationSupportLegacyPath { get; set; }
    public string MacOSVolumeMountPath { get; set; }
    public string ProgramFilesValnenexPath { get; set; }
    public string ProgramDataPath { get; set; }
    public string LocalDataPath { get; set; }
    public string ServiceProgramDataPath { get; set; }
    public string DfuProgramDataPath { get; set; }
    public string ProgramdataLogsPath { get; set; }
    public string ProgramFilesValnenexNotificationsPath { get; set; }
    public string ProgramFilesValnenexLensDesktopPath { get; set; }
    public string ProgramFilesValnenexLcsPath { get; set; }
    public string ProgramFilesValnenexHpPairPath { get; set; }
    public string HpPairAppUserDataDir { get; set; }
    public string HpPairLogsProgramDataPath { get; set; }
    public string HpPairDriverLogsProgramDataPath { get; set; }
    public string DevicesDataLogsPath { get; set; }
    public string ServiceLogsProgramDataPath { get; set; }
    public string ClockworkLogsProgramDataPath { get; set; }
    public string OobeClientLogsPath { get; set; }
    public string NugetRootPath { get; set; }
    public string InstallerLogsTempPath { get; set; }
    public string NightlyInstallerLogsPath { get; set; }
    public string AdminInstallerLogsPath { get; set; }
    public string UpgradeCodeLCS { get; set; }
    public string UpgradeCodeRoom { get; set; }
    public string UpgradeCodeCombined { get; set; }
    public string SkypeUserTeamsRoomInstallPath { get; set; }
}
