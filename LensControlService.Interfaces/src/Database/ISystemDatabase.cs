/*
 * Declares machine-level lookups: installed components as a string dictionary, product version,
 * lens desktop install modes, device and machine identifiers, room context and loginless token,
 * plus setting and removing a log path.
 */
using System.Collections.Generic;
using LensControlService.Interfaces.ClientContext;

namespace LensControlService.Interfaces.Database;

public interface ISystemDatabase
{
    Dictionary<string, string> GetInstalledLensComponents();
    
    string GetProductVersion();

    bool IsLensDesktopInstalledInNoDataMode();

    bool IsLensDesktopInstalledInNoUserInfoMode();
    
    void SetMtrLogPath(string path);
    
    void RemoveMtrLogPath(string path);

    string GetDeviceId();
    
    string GetMachineGuid();

    Context GetRoomContext();
    
    bool IsLensDesktopInstalledLoginless();

    string GetRoomLoginlessToken();
}
