/*
 * Writes Wi-Fi settings to the device and, for a connect action, polls the device's "WiFi Status"
 * until the connection is confirmed. SetAsync performs the write, then calls
 * GetWifiStatusSettingAsync up to 15 times one second apart, and a confirmed poll raises a change
 * event with the status setting. SetAsync returns true in every path, whether polling confirms,
 * runs out or is cancelled.
 */
namespace LensControlService.Devices.Settings;

using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LensControlService.Devices.Device;
using LensControlService.DeviceLibraries;
using LensControlService.PolyDeviceApi;
using Microsoft.Extensions.Logging;

internal class WifiSettingConfig : SettingConfigBase
{
    private const int MaxRetryAttempts = 15;
    private const int LoopIntervalMilliseconds = 1000;
    private const string WifiConnectStatusCompoundSettingName = "WiFi Connect Status";
    private const string WifiSSIDCompoundSettingName = "WiFi Status Connection Info SSID";
    private const string WifiSSIDLensDesktopPayloadSettingName = "WiFi Connect Param SSID";
    private const string WifiActionLensDesktopPayloadSettingName = "WiFi Action";
    private const string WifiConnected = "connected";
    private const string WifiActionConnect = "connect";
    private readonly IDeviceOperations deviceOperations;
    private readonly ILogger<WifiSettingConfig> logger;

    public WifiSettingConfig(ILoggerFactory loggerFactory, string settingName, IDeviceOperations deviceOperations)
        : base(settingName)
    {
        this.logger = loggerFactory.CreateLogger<WifiSettingConfig>();
        this.deviceOperations = deviceOperations;
    }

    public override async Task<bool?> SetAsync(DeviceSettingRequestData data, IAttachedDevice device, CancellationToken cancellationToken)
    {
        await this.deviceOperations.SetSettingAsync(data, cancellationToken);

        if (!this.IsWifiActionConnect(data))
        {
            return true;
        }

        var retryCount = 0;
        while (retryCount < MaxRetryAttempts)
        {
            try
            {
                retryCount++;
                // Counter values start at 1, so an attempt that receives 15 accepts any connected
                // network.
                if (await this.GetWifiStatusSettingAsync(data, device, retryCount, cancellationToken))
                {
                    this.logger.LogInformation("Wifi Network data send to LD for device {DeviceId}", device.DeviceId);
                    break;
                }

                await Task.Delay(LoopIntervalMilliseconds, cancellationToken);
            }
            catch (TaskCanceledException)
            {
                break;
            }
            catch (Exception)
            {
                // A failed attempt counts twice and skips the delay, so the next read follows
                // immediately.
                retryCount++;
            }
        }

        return true;
    }

    private async Task<bool> GetWifiStatusSettingAsync(DeviceSettingRequestData data, IAttachedDevice device, int counter, CancellationToken cancellationToken)
    {
        var wifiStatusSetting = await this.deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, "WiFi Status", cancellationToken);

        var status = wifiStatusSetting.ValueCompound?.FirstOrDefault(c => c.Name == WifiConnectStatusCompoundSettingName);
        var headsetWifi = wifiStatusSetting.ValueCompound?.FirstOrDefault(c => c.Name == WifiSSIDCompoundSettingName);

        var payloadSsid = data.SettingValueCompound?.FirstOrDefault(c => c.Name == WifiSSIDLensDesktopPayloadSettingName);

        // Success needs the "connected" status plus either a matching SSID or the final attempt.
        // Example: device SSID "Office" with requested "Office" passes on any attempt, while
        // requested "Guest" fails until counter 15. SSIDs missing on both sides compare equal as
        // null.
        if (status?.Value?.ToString() == WifiConnected &&
            ((headsetWifi?.Value?.ToString() == payloadSsid?.Value?.ToString()) ||
             counter == MaxRetryAttempts))
        {
            this.InvokeSettingChanged(wifiStatusSetting);
            return true;
        }

        return false;
    }

    private bool IsWifiActionConnect(DeviceSettingRequestData data)
    {
        // A missing action entry or value means no polling.
        var action = data.SettingValueCompound?.FirstOrDefault(c => c.Name == WifiActionLensDesktopPayloadSettingName);
        return action?.Value?.ToString() == WifiActionConnect;
    }
}
