// Part of the JalreLix stand-in (stubs/JalreLix), compiled into the projects that import
// JalreLix.targets: the native stand-in reads its devices file from JALRELIX_DEVICES_FILE, and
// this hands it the file configured as JalreLix:DevicesFile. .NET keeps its own copy of the
// environment on Linux, so the variable is set in the C library's environment.
using System.Runtime.InteropServices;
using Microsoft.Extensions.Configuration;

namespace LensControlService.JalreLixStandIn;

/// <summary> Hands a devices file to the native stand-in. </summary>
public static class JalreLixDevicesFile
{
    /// <summary> The setting that names the devices file. </summary>
    public const string Setting = "JalreLix:DevicesFile";

    /// <summary> The variable the native stand-in reads. </summary>
    public const string EnvironmentVariable = "JALRELIX_DEVICES_FILE";

    [DllImport("libc", EntryPoint = "setenv")]
    private static extern int SetEnvironmentVariable([MarshalAs(UnmanagedType.LPUTF8Str)] string name, [MarshalAs(UnmanagedType.LPUTF8Str)] string value, int overwrite);

    /// <summary>
    /// Hands the configured devices file to the stand-in, unless the environment variable names one
    /// already; a relative path is taken from the service's folder.
    /// </summary>
    public static void Apply(IConfiguration configuration)
    {
        var devicesFile = configuration[Setting];
        if (!string.IsNullOrWhiteSpace(devicesFile) && string.IsNullOrEmpty(Environment.GetEnvironmentVariable(EnvironmentVariable)))
        {
            Use(Path.Combine(AppContext.BaseDirectory, devicesFile));
        }
    }

    /// <summary> The stand-in reads the file named here when its context is next initialized. </summary>
    public static void Use(string devicesFile)
    {
        if (!OperatingSystem.IsWindows())
        {
            SetEnvironmentVariable(EnvironmentVariable, devicesFile, 1);
        }
    }
}
