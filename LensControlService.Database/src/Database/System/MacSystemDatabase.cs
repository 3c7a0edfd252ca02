using global::System;
using global::System.Collections.Generic;
using global::System.Text.Json;
using LensControlService.Interfaces.ClientContext;
using LensControlService.Interfaces.Database;

namespace LensControlService.Database.System;

/// <summary>
/// The system database where there is no registry (macOS, and the other non-Windows systems):
/// the installation facts are kept as keys of the service's key-value store, where the installer
/// writes them.
/// </summary>
public class MacSystemDatabase : ISystemDatabase
{
    private readonly IKeyValueDatabase database;

    public MacSystemDatabase(IKeyValueDatabase database)
    {
        this.database = database;
    }

    /// <summary>
    /// Component id to installed version, stored as one JSON object; none when the key is empty.
    /// </summary>
    public Dictionary<string, string> GetInstalledLensComponents()
    {
        var components = database.Read("InstalledLensComponents");
        return string.IsNullOrWhiteSpace(components)
            ? new Dictionary<string, string>()
            : JsonSerializer.Deserialize<Dictionary<string, string>>(components) ?? new Dictionary<string, string>();
    }

    public string GetProductVersion() => database.Read("ProductVersion");

    public bool IsLensDesktopInstalledInNoDataMode() => ReadFlag("NoDataMode");

    public bool IsLensDesktopInstalledInNoUserInfoMode() => ReadFlag("NoUserInfoMode");

    /// <summary>
    /// Teams Rooms run only on Windows, so there is no room log path to register here.
    /// </summary>
    public void SetMtrLogPath(string path)
    {
    }

    public void RemoveMtrLogPath(string path)
    {
    }

    public string GetDeviceId() => database.Read("DeviceId");

    /// <summary>
    /// Created on first use and kept, so it stays the same across restarts.
    /// </summary>
    public string GetMachineGuid()
    {
        var machineGuid = database.Read("MachineGuid");
        if (string.IsNullOrWhiteSpace(machineGuid))
        {
            machineGuid = Guid.NewGuid().ToString();
            database.Save("MachineGuid", machineGuid);
        }

        return machineGuid;
    }

    /// <summary> Rooms run only on Windows. </summary>
    public Context GetRoomContext() => Context.Unknown;

    public bool IsLensDesktopInstalledLoginless() => ReadFlag("Loginless");

    /// <summary> Rooms run only on Windows, so there is no room token. </summary>
    public string GetRoomLoginlessToken() => string.Empty;

    private bool ReadFlag(string key) => bool.TryParse(database.Read(key), out var flag) && flag;
}
