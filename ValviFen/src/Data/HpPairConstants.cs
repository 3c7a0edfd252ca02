using System;
using System.IO;

namespace ValviFen.Data;
/// <summary>
/// Holds key names and path builders for the install, data and log folders, all rooted in a folder
/// named Valnenex.
/// </summary>
public class HpPairConstants
{
    public const string Valnenex = "Valnenex";
    public const string ValnenexParentFolder = "ValnenexParentFolder";
    public const string ProgramFilesValnenexPath = "ProgramFilesValnenexPath";
    public const string ProgramDataValnenexPath = "ProgramDataPath";
    public const string LocalDataValnenexPath = "LocalDataPath";
    public const string ServiceProgramDataPath = "ServiceProgramDataPath";
    public const string LensControlService = "Lens Control Service";
    public const string ProgramFilesValnenexLcsPath = "ProgramFilesValnenexLcsPath";
    public const string Logs = "Logs";
    public const string HpPair = "HpPair";
    public const string HpPairLogsLocalDataPath = "HpPairLogsLocalDataPath";
    public const string ValnenexStudioAppExecutable = "Valnenex Studio.exe";
    public const string ValnenexStudioMainWindowTitle = "Valnenex Studio";
    public const string ValnenexStudio = "Valnenex Studio";

    /// <summary>
    /// Each path is built fresh from the current environment and is not cached.
    /// </summary>
    public static string GetProgramFilesValnenexPath()
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Valnenex);

    public static string GetProgramDataValnenexPath()
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Valnenex);

    public static string GetLocalDataValnenexPath()
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Valnenex);

    /// <summary>
    /// Example: under ProgramData this gives ProgramData\Valnenex\Lens Control Service.
    /// </summary>
    public static string GetProgramDataServicePath()
        => Path.Combine(GetProgramDataValnenexPath(), LensControlService);

    public static string GetProgramFilesServicePath()
        => Path.Combine(GetProgramFilesValnenexPath(), LensControlService);

    /// <summary>
    /// Example: under local app data this gives Valnenex\HpPair\Logs.
    /// </summary>
    public static string GetLocalDataHpPairLogsPath()
        => Path.Combine(GetLocalDataValnenexPath(), HpPair, Logs);
    
    /// <summary>
    /// The executable name in ValnenexStudioAppExecutable is appended by the caller.
    /// </summary>
    public static string GetProgramFilesValnenexStudioPath()
        => Path.Combine(GetProgramFilesValnenexPath(), ValnenexStudio);
}
