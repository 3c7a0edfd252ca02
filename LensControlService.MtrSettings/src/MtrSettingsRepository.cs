/*
 * Reads and writes the camera control plugin's state in the machine registry and on disk. The
 * plugin's policy key under HKEY_LOCAL_MACHINE holds both the enable flag, as a DWORD, and the
 * install folder, from which the executable path, its file version or its existence is derived.
 * The user display name comes from a JSON account file under the default user's profile.
 * SetCameraControlEnabled rethrows its errors so its caller can report them, while the other
 * methods log errors and return false, null or an empty string.
 */
using System;
using System.IO;
using System.Text.Json;
using LensControlService.Interfaces;
using LensControlService.Interfaces.Database;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace LensControlService.MtrSettings;

public partial class MtrSettingsRepository : IMtrSettingsRepository
{
    private const string DefaultMTRUser = "Skype";
    private const string TeamsAppName = "MSTeamsRooms_8wekyb3d8bbwe";

    private readonly ILogger<MtrSettingsRepository> logger;
    private readonly IWindowsRegistryTool registry;
    private readonly IFileSystem fileSystem;

    /// <summary>
    /// Path.Combine joins the parts with backslashes on Windows, giving the relative key path
    /// opened under HKEY_LOCAL_MACHINE.
    /// </summary>
    internal readonly string ConsoleControlPluginPath =
        Path.Combine("SOFTWARE", "Policies", "IXVEVO", "IXVEVO Console Control Plugin");

    internal readonly string InstalledProgramsPluginPath =
        Path.Combine("SOFTWARE", "Microsoft", "Windows", "CurrentVersion", "Uninstall");

    /// <summary>
    /// Root of the system folder's path, such as C:\ for C:\Windows\System32, with C:\ used when
    /// GetPathRoot returns null.
    /// </summary>
    private readonly string systemDriveLetter = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System)) ?? @"C:\";
    private readonly string mtrAppAccountPath = Path.Combine(
        "AppData",
        "Local",
        "Packages",
        TeamsAppName,
        "LocalCache",
        "Local",
        "Microsoft",
        "OneAuth",
        "accounts"
    );
    
    public MtrSettingsRepository(
        ILogger<MtrSettingsRepository> logger,
        IWindowsRegistryTool registry, IFileSystem fileSystem)
    {
        this.logger = logger;
        this.registry = registry;
        this.fileSystem = fileSystem;
    }

    public string GetInstalledHPCCVersion()
    {
        try
        {
            using var consolePath = registry.OpenSubKey(Registry.LocalMachine, ConsoleControlPluginPath);
            if (consolePath != null)
            {
                // A missing key or a value that is not a string gives null; a folder without the
                // executable makes GetVersionInfo throw, which is logged and also gives null.
                if (consolePath.GetValue(MtrSettingsConstants.HPCCInstallLocationKey) is string installPath)
                {
                    var filePath = Path.Combine(installPath, MtrSettingsConstants.HPCCExecutableName);
                    var versionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(filePath);
                    return versionInfo.FileVersion;
                }
            }
                
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error GetInstalledHPCCVersion()");
        }

        return null;
    }


    public bool SetCameraControlEnabled(bool enabled)
    {
        try
        {
            using var key = registry.OpenSubKey(Registry.LocalMachine, ConsoleControlPluginPath);
            if (key != null)
            {
                var value = enabled ? 1 : 0;
                // Stored as DWORD 1 or 0, the form GetCameraControlEnabled reads back as a
                // boolean.
                key.SetValue(MtrSettingsConstants.EnableHPCCPluginKey, value, RegistryValueKind.DWord);
                return true;
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error setting camera control");
            // Rethrown after logging so the bus handler publishes the error text; a missing key
            // instead returns false without an exception.
            throw;
        }

        return false;
    }


    public bool GetCameraControlEnabled()
    {
        try
        {
            using var key = registry.OpenSubKey(Registry.LocalMachine, ConsoleControlPluginPath);
            if (key != null)
            {
                var enabled = key.GetValue(MtrSettingsConstants.EnableHPCCPluginKey);
                // Only an int equal to 1 counts as enabled; 0, any other number, a string, a
                // missing value or key, or an error all read as false.
                if (enabled is int value) return value == 1;
            }
        }
        catch (Exception e)
        {
            logger.LogError(e, $"Error getting {MtrSettingsConstants.EnableHPCCPluginKey}");
        }

        return false;
    }

    public string GetCameraControlInstallPath()
    {
        try
        {
            using var pluginKey = registry.OpenSubKey(Registry.LocalMachine, ConsoleControlPluginPath);
            if (pluginKey != null)
            {
                if (pluginKey.GetValue(MtrSettingsConstants.HPCCInstallLocationKey) is string
                        pluginInstallPath &&
                    !string.IsNullOrEmpty(pluginInstallPath))
                {
                    var pluginExePath = Path.Combine(pluginInstallPath, MtrSettingsConstants.HPCCExecutableName);
                    // The full executable path is returned only if the file exists, so a registry
                    // folder without the executable yields null and the app manager leaves the app
                    // unmanaged.
                    if (fileSystem.FileExists(pluginExePath))
                    {
                        return pluginExePath;
                    }
                }
            }
        }
        catch (Exception e)
        {
            logger.LogError(e, "Error retrieving camera control app install path.");
        }

        return null;
    }

    private string ParseMTRUserDisplayName(string userAcctFile)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(userAcctFile) || !fileSystem.FileExists(userAcctFile))
                return string.Empty;
    
            using var stream = fileSystem.OpenRead(userAcctFile);
            var accountInfo = JsonSerializer.Deserialize<MTRAccountInfo>(stream);
            

            // A JSON literal null gives a null object and a file without display_name gives a null
            // property; both return an empty string, as do a blank path, a missing file and any
            // read or parse error.
            return accountInfo?.DisplayName ?? string.Empty;
        }
        catch (Exception e)
        {
            logger.LogError(e, "Error occurred while parsing MTR user display name from {UserAcctFile}.", userAcctFile);
            return string.Empty;
        }
    }
    
    public string GetMTRUserDisplayName()
    {
        try
        {
            // Searches the default account's profile under the system drive's Users folder, then
            // parses the file it finds for display_name.
            return ParseMTRUserDisplayName(FindUserMTRAccountFile(Path.Combine(systemDriveLetter, "Users", DefaultMTRUser)));
        }
        catch (Exception e)
        {
            logger.LogError(e, "Error occurred while attempting to find MTR user account display name");
        }

        return string.Empty;
    }
}
