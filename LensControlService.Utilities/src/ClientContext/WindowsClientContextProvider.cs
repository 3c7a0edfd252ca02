/*
 * Works out, once in the constructor, which client identity the service runs as on Windows. It
 * probes for flavor settings files next to the executable and picks a Context from whichever one
 * exists. It asks the system database only for room installs. From that one Context it derives the
 * proxy agent, app name, pid, family and the room and desktop flags, then logs them and exposes
 * them through init-only properties.
 */
using System.Runtime.InteropServices;
using LensControlService.Interfaces;
using LensControlService.Interfaces.ClientContext;
using LensControlService.Interfaces.Database;
using LensControlService.Utilities.ConfigurationOptions;
using Microsoft.Extensions.Options;

namespace LensControlService.Utilities.ClientContext;

public class WindowsClientContextProvider : IClientContextProvider
{
    public WindowsClientContextProvider(ISystemDatabase systemDatabase, IFileSystem fileSystem, ILogger<WindowsClientContextProvider> logger, IOptions<ServiceOptions> serviceOptions)
    {
        var lensDesktopConfigFile = Path.Combine(AppContext.BaseDirectory, "appsettings-LensDesktop-flavor.json");
        var lensRoomConfigFile = Path.Combine(AppContext.BaseDirectory, "appsettings-LensRoom-flavor.json");
        var standaloneDfuConfigFile = Path.Combine(AppContext.BaseDirectory, "appsettings-StandaloneDFU-flavor.json");
        var valnenexStudioConfigFile = Path.Combine(AppContext.BaseDirectory, "appsettings-ValnenexStudio-flavor.json");

        var lensDesktopConfigFileExists = fileSystem.FileExists(lensDesktopConfigFile);
        var lensRoomConfigFileExists = fileSystem.FileExists(lensRoomConfigFile);
        var standaloneDfuConfigFileExists = fileSystem.FileExists(standaloneDfuConfigFile);
        var valnenexStudioConfigFileExists = fileSystem.FileExists(valnenexStudioConfigFile);

        IncludeAllDevices = serviceOptions.Value.IncludeAllDevices;

        // The order of these checks sets the priority. A room flavor file wins even if desktop or
        // DFU files also exist, then desktop or studio, then standalone DFU. With none of them,
        // the context falls back to Vanilla.
        if (lensRoomConfigFileExists)
        {
            Context = systemDatabase.GetRoomContext();
        }
        else if (lensDesktopConfigFileExists || valnenexStudioConfigFileExists)
        {
            // Valnenex Studio shares the LensDesktop identity.
            Context = Context.LensDesktop;
        }
        else if (standaloneDfuConfigFileExists)
        {
            Context = Context.StandaloneDFU;
        }
        else
        {
            Context = Context.Vanilla;
        }

        // Each switch below maps the same Context to one identity string. Contexts not listed,
        // such as StandaloneDFU and Vanilla, get empty strings, so a new Context value needs all
        // four switches and both flags extended.
        ProxyAgent = Context switch
        {
            Context.MtrApp => "com.valnenex.lens.proxy.agent.lens.mtr",
            Context.ZoomApp => "com.valnenex.lens.proxy.agent.lens.zoom",
            Context.PCRoom => "com.valnenex.lens.proxy.agent.lens.pcroom",
            Context.LensDesktop => "com.valnenex.lens.proxy.agent.lens.base",
            Context.Mac => "com.valnenex.lens.proxy.agent.lens.base",
            _ => string.Empty,
        };

        AppName = Context switch
        {
            Context.MtrApp => "MTR_APP",
            Context.ZoomApp => "ZOOM_APP",
            Context.PCRoom => "PCROOM_APP",
            Context.LensDesktop => "OZ_APP",
            Context.Mac => "OZ_APP",
            _ => string.Empty,
        };

        // The desktop pid follows the architecture of the running process, not of the machine. An
        // Arm64 process gives lens-desktop-windows-arm, while an x64 process emulated on an Arm
        // machine gives lens-desktop-windows.
        Pid = Context switch
        {
            Context.MtrApp => "MTR",
            Context.ZoomApp => "Zoom",
            Context.PCRoom => "PCRoom",
            Context.LensDesktop => RuntimeInformation.ProcessArchitecture == Architecture.Arm64
                ? "lens-desktop-windows-arm"
                : "lens-desktop-windows",
            Context.Mac => "lens-desktop-mac",
            _ => string.Empty,
        };

        Family = Context switch
        {
            Context.MtrApp => "Room PC Family",
            Context.ZoomApp => "Room PC Family",
            Context.PCRoom => "Room PC Family",
            Context.LensDesktop => "Lens App Family",
            Context.Mac => "Lens App Family",
            _ => string.Empty,
        };

        // Only the three room contexts count as rooms, matching the ones the Family switch maps to
        // Room PC Family.
        IsRoom = Context is Context.MtrApp or Context.ZoomApp or Context.PCRoom;

        IsLensDesktop = Context is Context.LensDesktop or Context.Mac;

        logger.LogInformation("Context: {Context}, ProxyAgent: {ProxyAgent}, AppName: {AppName}, Pid: {Pid}, Family: {Family}, IsRoom: {IsRoom}, IncludeAllDevices: {IncludeAllDevices}", Context, ProxyAgent, AppName, Pid, Family, IsRoom, IncludeAllDevices);
    }

    public Context Context { get; init; }
    public string ProxyAgent { get; init; } = string.Empty;
    public string AppName { get; init; } = string.Empty;
    public string Pid { get; init; } = string.Empty;
    public string Family { get; init; } = string.Empty;
    public bool IsRoom { get; init; }
    public bool IsLensDesktop { get; init; }
    public bool IncludeAllDevices { get; init; }
}
