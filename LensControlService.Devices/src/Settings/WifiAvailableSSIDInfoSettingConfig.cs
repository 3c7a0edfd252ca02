/*
 * Supplies the "WiFi Available SSID Info" setting. Devices other than desk phones, and desk phones
 * whose host scan request returns false, get the value read from the device. Otherwise the host
 * scanner is asked to scan, the thread sleeps one second, and netsh lists visible networks with
 * their BSSIDs. WifiOutputParser then turns the output lines into a string stored in both Value
 * and ValueString, and the caller's thread stays blocked throughout.
 */
namespace LensControlService.Devices.Settings;

using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LensControlService.Devices.Device;
using LensControlService.DeviceLibraries;
using LensControlService.Interfaces;
using LensControlService.PolyDeviceApi;
using LensControlService.Utilities;
using LensControlService.Utilities.Networking;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
// Both imported namespaces declare IWifiScanner; the Wi-Fi scanner implements the Utilities one.
using IWifiScanner = LensControlService.Utilities.Networking.IWifiScanner;

internal class WifiAvailableSSIDInfoSettingConfig : SettingConfigBase
{
    private const string NetworkShellExecutable = "netsh.exe";
    private const string NetworkShellWifiArguments = "wlan show networks mode=bssid";
    private const int BracketsLength = 2;
    private readonly IWifiScanner wifiScanner;
    private readonly IServiceProvider serviceProvider;
    private readonly IDeviceOperations deviceOperations;
    /// <summary>
    /// Entries are logged under the WifiSettingConfig category.
    /// </summary>
    private readonly ILogger<WifiSettingConfig> logger;
    private readonly int awaitAfterScanInMiliseconds = 1000;

    public WifiAvailableSSIDInfoSettingConfig(ILoggerFactory loggerFactory, IServiceProvider serviceProvider, string settingName, IDeviceOperations deviceOperations)
        : base(settingName)
    {
        this.logger = loggerFactory.CreateLogger<WifiSettingConfig>();
        this.serviceProvider = serviceProvider;
        this.deviceOperations = deviceOperations;
        // The scanner is resolved once here, while GetAvailableWifiCmdOutput resolves an IProcess
        // from the provider on every call.
        this.wifiScanner = serviceProvider.GetRequiredService<IWifiScanner>();
    }

    public override async Task<Setting> GetAsync(string deviceId, IAttachedDevice device)
    {
        if (device.DeviceType != DeviceType.DeskPhone)
        {
            return await this.deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, "WiFi Available SSID Info");
        }

        if (!this.wifiScanner.ScanForAvailableWifi())
        {
            return await this.deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, "WiFi Available SSID Info");
        }

        this.WaitForRefreshWifiData();

        // Splitting on Environment.NewLine hands the parser one element per netsh output line.
        var wifiStats = this.GetAvailableWifiCmdOutput().ToString().Split(Environment.NewLine);
        var wifiSettingValue = WifiOutputParser.ParseNetshOutputToSettingValue(wifiStats);

        return new Setting()
        {
            Name = "WiFi Available SSID Info",
            Value = wifiSettingValue,
            ValueString = wifiSettingValue,
        };
    }

    private void WaitForRefreshWifiData()
    {
        // Blocks the thread rather than awaiting, so the netsh query starts one second after the
        // scan request.
        Thread.Sleep(this.awaitAfterScanInMiliseconds);
    }

    private string GetAvailableWifiCmdOutput()
    {
        var availableWifiData = new StringBuilder();
        var errors = new StringBuilder();
        var process = this.serviceProvider.GetRequiredService<IProcess>();
        process.StartInfo.FileName = NetworkShellExecutable;
        process.StartInfo.Arguments = NetworkShellWifiArguments;
        process.StartInfo.CreateNoWindow = true;
        process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
        process.StartInfo.UseShellExecute = false;
        process.StartInfo.RedirectStandardOutput = true;
        process.StartInfo.RedirectStandardError = true;
        process.EnableRaisingEvents = true;

        // Handlers append each line as it arrives; the process is started, both streams are read
        // asynchronously, and the method blocks until exit before checking errors.
        process.OutputDataReceived += (sender, dataReceivedEventArgs) => availableWifiData.AppendLine(dataReceivedEventArgs.Data);
        process.ErrorDataReceived += (sender, dataReceivedEventArgs) => errors.AppendLine(dataReceivedEventArgs.Data);

        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        process.WaitForExitAsync().GetAwaiter().GetResult();

        // Error text of at most two characters is not treated as failure; anything longer is
        // logged and thrown, so GetAsync fails rather than returning partial data.
        if (errors.Length > BracketsLength)
        {
            this.logger.LogError("Error while getting available wifi {Errors}", errors.ToString());
            throw new Exception("Error while getting available wifi");
        }

        return availableWifiData.ToString();
    }
}
