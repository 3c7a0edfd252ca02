/*
 * Pairs a Bluetooth device given as a MAC address string and a pairing-type code. PairAsync
 * validates the address, checks through the helper that Bluetooth is enabled and its service is
 * running, turns the address into a 64-bit number, then sends it to the LE, Classic or default
 * pairing path. Each path looks the device up through an injected wrapper and runs custom pairing
 * with a handler that accepts the request. On a Paired result it queries GATT or RFCOMM services,
 * only to log the outcome. Failures are logged and reported as Failed rather than thrown.
 */
namespace LensControlService.BluetoothPairing
{
  using System;
  using System.Text.RegularExpressions;
  using System.Threading.Tasks;
  using LensControlService.Utilities;
  using Microsoft.Extensions.Logging;
  using Windows.Devices.Bluetooth;
  using Windows.Devices.Bluetooth.GenericAttributeProfile;
  using Windows.Devices.Bluetooth.Rfcomm;
  using Windows.Devices.Enumeration;

  public class BluetoothPair : IBluetoothPair
  {
    /// <summary>
    /// The pattern has no anchors, so it only requires an address somewhere in the string; extra
    /// characters that are not hex digits make the later hex conversion throw, and the outer catch
    /// turns that into Failed.
    /// </summary>
    private const string ValidMacAddressRegexPattern = "([0-9A-Fa-f]{2}[:-]){5}([0-9A-Fa-f]{2})";
    /// <summary>
    /// Wrapper whose FromBluetoothAddressAsync gives the Classic device for a numeric address, or
    /// null when none is found; the LE field below plays the same role for LE devices.
    /// </summary>
    private readonly IBluetoothDevice valnenexBluetoothDevice;
    private readonly IBluetoothLEDevice valnenexBluetoothLEDevice;
    private readonly IBthHelper bluetoothHelper;

    /// <summary>
    /// Every log call in this class is guarded by IsEnabled, so message arguments are not formatted
    /// when that level is switched off.
    /// </summary>
    public ILogger<BluetoothPair> Logger { get; }

    public BluetoothPair(ILogger<BluetoothPair> logger, IBluetoothDevice bluetoothDevice, IBluetoothLEDevice bluetoothLEDevice, IBthHelper btHelper)
    {
      this.Logger = logger;
      this.valnenexBluetoothDevice = bluetoothDevice;
      this.valnenexBluetoothLEDevice = bluetoothLEDevice;
      this.bluetoothHelper = btHelper;
    }

    
    /// <summary>
    /// Returns Failed for a blank or malformed address, disabled Bluetooth, a stopped Bluetooth
    /// service or any exception; otherwise it returns the status from the chosen pairing path.
    /// </summary>
    public async Task<DevicePairingResultStatus> PairAsync(string macAddress, string pairingType)
    {
      try
      {
        if (string.IsNullOrWhiteSpace(macAddress))
        {
          if (this.Logger.IsEnabled(LogLevel.Error))
          {
            LoggerExtensions.LogError(this.Logger, "Invalid MAC address: {@MacAddress}", macAddress);
          }

          return DevicePairingResultStatus.Failed;
        }

        if (!Regex.IsMatch(macAddress, ValidMacAddressRegexPattern))
        {
          if (this.Logger.IsEnabled(LogLevel.Error))
          {
            LoggerExtensions.LogError(this.Logger, "Invalid MAC address: {@MacAddress}", macAddress);
          }

          return DevicePairingResultStatus.Failed;
        }

        // The enabled check runs before the service check, so a disabled radio is reported as such
        // even if the service is also stopped.
        var btEnabled = await this.bluetoothHelper.GetBluetoothIsEnabledAsync();
        if (!btEnabled)
        {
          if (this.Logger.IsEnabled(LogLevel.Error))
          {
            LoggerExtensions.LogError(this.Logger, "Bluetooth settings are disabled");
          }

          return DevicePairingResultStatus.Failed;
        }

        if (!this.bluetoothHelper.IsBthServiceRunning())
        {
          if (this.Logger.IsEnabled(LogLevel.Error))
          {
            LoggerExtensions.LogError(this.Logger, "Bluetooth service is not running");
          }

          return DevicePairingResultStatus.Failed;
        }

        // Both separator kinds are stripped, even when mixed: "00:1A-7D:DA:71:13" becomes
        // "001A7DDA7113", which parses as hex to 0x001A7DDA7113.
        macAddress = macAddress.Replace(":", "").Replace("-", "");
        var bluetoothMac = Convert.ToUInt64(macAddress, 16);

        // pairingType is compared by value against the string codes in BluetoothPairingType, "2"
        // for Classic and "1" for LE.
        if (pairingType == BluetoothPairingType.Classic)
        {
          if (this.Logger.IsEnabled(LogLevel.Information))
          {
            LoggerExtensions.LogInformation(this.Logger, "Pairing with Classic: {@MacAddress}", macAddress);
          }

          var result = await this.PairClassicAsync(bluetoothMac);
          return result;
        }
        else if (pairingType == BluetoothPairingType.BluetoothLE)
        {
          if (this.Logger.IsEnabled(LogLevel.Information))
          {
            LoggerExtensions.LogInformation(this.Logger, "Pairing with BLE: {@MacAddress}", macAddress);
          }

          var result = await this.PairBLEAsync(bluetoothMac);
          return result;
        }
        else
        {
          // An unknown type, null included, is logged as an error but still goes to
          // PairDefaultAsync, which picks LE or Classic itself.
          if (this.Logger.IsEnabled(LogLevel.Error))
          {
            LoggerExtensions.LogError(this.Logger, "Pairing with Unknown Type: {@PairingType} {@MacAddress}", pairingType, macAddress);
          }

          var result = await this.PairDefaultAsync(bluetoothMac);
          return result;
        }
      }
      catch (Exception exc)
      {
        if (this.Logger.IsEnabled(LogLevel.Error))
        {
          LoggerExtensions.LogError(this.Logger, exc, "Exception: Pairing");
        }

        return DevicePairingResultStatus.Failed;
      }
    }

    private async Task<DevicePairingResultStatus> PairBLEAsync(ulong bluetoothMac)
    {
      // Used only by the catch, so any exception during lookup, pairing or the service query makes
      // this method return Failed.
      var result = DevicePairingResultStatus.Failed;
      try
      {
        var bluetoothLEDevice = await this.valnenexBluetoothLEDevice.FromBluetoothAddressAsync(bluetoothMac).ConfigureAwait(false);
        if (bluetoothLEDevice == null)
        {
          if (this.Logger.IsEnabled(LogLevel.Error))
          {
            LoggerExtensions.LogError(this.Logger, "Failed to get BluetoothLEDevice from MAC: {@BluetoothMac:X}", bluetoothMac);
          }

          return DevicePairingResultStatus.Failed;
        }

        if (this.Logger.IsEnabled(LogLevel.Information))
        {
          LoggerExtensions.LogInformation(this.Logger, "Pairing BLE Device: {@BluetoothLEDeviceName}", bluetoothLEDevice.Name);
        }

        var bluetoothLEDeviceCustomPairing = bluetoothLEDevice.DeviceInformation.Pairing.Custom;
        // The handler is attached before PairAsync so it is already in place when pairing raises
        // PairingRequested, and it is detached once the await finishes.
        bluetoothLEDeviceCustomPairing.PairingRequested += this.OnCustomPairingRequested;
        // ConfirmOnly needs no PIN, which lets OnCustomPairingRequested finish pairing by calling
        // Accept alone.
        var devicePairingResult = await bluetoothLEDeviceCustomPairing.PairAsync(DevicePairingKinds.ConfirmOnly);
        bluetoothLEDeviceCustomPairing.PairingRequested -= this.OnCustomPairingRequested;
        if (this.Logger.IsEnabled(LogLevel.Information))
        {
          LoggerExtensions.LogInformation(this.Logger, "Result Bluetooth LE Device: {@ResultStatus}", devicePairingResult.Status);
        }

        // Only a fresh Paired status leads to the service query; any other status, such as an
        // already-paired device, is returned without it. The returned value stays the pairing
        // status whatever the query finds.
        if (devicePairingResult.Status == DevicePairingResultStatus.Paired)
        {
          await this.InitiateBluetoothLEConnectionAsync(bluetoothLEDevice).ConfigureAwait(false);
        }

        return devicePairingResult.Status;
      }
      catch (Exception exc)
      {
        if (this.Logger.IsEnabled(LogLevel.Error))
        {
          LoggerExtensions.LogError(this.Logger, exc.Message);
        }

        return result;
      }
    }

    /// <summary>
    /// Reads the device's GATT services with the default cache mode and only logs whether that
    /// worked. An exception here reaches the caller's catch, which then returns Failed even though
    /// pairing succeeded.
    /// </summary>
    private async Task InitiateBluetoothLEConnectionAsync(BluetoothLEDevice bluetoothLEDevice)
    {
      var services = await bluetoothLEDevice.GetGattServicesAsync();
      if (services.Status == GattCommunicationStatus.Success)
      {
        if (this.Logger.IsEnabled(LogLevel.Information))
        {
          LoggerExtensions.LogInformation(this.Logger, "Connected to BLE Device: {@BluetoothLEDeviceName}", bluetoothLEDevice.Name);
        }
      }
      else
      {
        if (this.Logger.IsEnabled(LogLevel.Error))
        {
          LoggerExtensions.LogError(this.Logger, "Failed to connect to BLE Device: {@BluetoothLEDeviceName}", bluetoothLEDevice.Name);
        }
      }
    }

    /// <summary>
    /// Same sequence as PairBLEAsync, but for a Classic device, ending with an RFCOMM service
    /// query.
    /// </summary>
    private async Task<DevicePairingResultStatus> PairClassicAsync(ulong bluetoothMac)
    {
      var result = DevicePairingResultStatus.Failed;
      try
      {
        var bluetoothDevice = await this.valnenexBluetoothDevice.FromBluetoothAddressAsync(bluetoothMac);
        if (bluetoothDevice == null)
        {
          if (this.Logger.IsEnabled(LogLevel.Error))
          {
            // The address is logged as a decimal number here, while the LE path formats it as hex.
            LoggerExtensions.LogError(this.Logger, "Failed to get BluetoothClassic Device from MAC: {@BluetoothMac}", bluetoothMac);
          }

          return DevicePairingResultStatus.Failed;
        }

        if (this.Logger.IsEnabled(LogLevel.Information))
        {
          LoggerExtensions.LogInformation(this.Logger, "Pairing BluetoothClassic Device: {@BluetoothDeviceName}", bluetoothDevice.Name);
        }

        var bluetoothDeviceCustomPairing = bluetoothDevice.DeviceInformation.Pairing.Custom;
        bluetoothDeviceCustomPairing.PairingRequested += this.OnCustomPairingRequested;
        var devicePairingResult = await bluetoothDeviceCustomPairing.PairAsync(DevicePairingKinds.ConfirmOnly);
        bluetoothDeviceCustomPairing.PairingRequested -= this.OnCustomPairingRequested;
        if (this.Logger.IsEnabled(LogLevel.Information))
        {
          LoggerExtensions.LogInformation(this.Logger, "Result BluetoothClassic Device: {@ResultStatus}", devicePairingResult.Status);
        }

        if (devicePairingResult.Status == DevicePairingResultStatus.Paired)
        {
          await this.InitiateBluetoothConnectionAsync(bluetoothDevice).ConfigureAwait(false);
        }

        return devicePairingResult.Status;
      }
      catch (Exception exc)
      {
        if (this.Logger.IsEnabled(LogLevel.Error))
        {
          LoggerExtensions.LogError(this.Logger, exc.Message);
        }

        return result;
      }
    }

    /// <summary>
    /// Uncached makes the RFCOMM query go to the device instead of the system cache, so a Success
    /// result shows the device answered after pairing.
    /// </summary>
    private async Task InitiateBluetoothConnectionAsync(BluetoothDevice bluetoothDevice)
    {
      var result = await bluetoothDevice.GetRfcommServicesAsync(BluetoothCacheMode.Uncached);
      if (result.Error == BluetoothError.Success)
      {
        if (this.Logger.IsEnabled(LogLevel.Information))
        {
          LoggerExtensions.LogInformation(this.Logger, "Connected to BluetoothClassic Device: {@BluetoothDeviceName}", bluetoothDevice.Name);
        }
      }
      else
      {
        if (this.Logger.IsEnabled(LogLevel.Error))
        {
          LoggerExtensions.LogError(this.Logger, "Failed to connect to BluetoothClassic Device: {@BluetoothDeviceName} Result: {@ServicesResultError)}", bluetoothDevice.Name, result.Error);
        }
      }
    }

    /// <summary>
    /// Needs a Classic lookup to succeed first; if it returns null the method returns Failed
    /// without trying LE.
    /// </summary>
    private async Task<DevicePairingResultStatus> PairDefaultAsync(ulong bluetoothMac)
    {
      var result1 = DevicePairingResultStatus.Failed;
      try
      {
        // A null Name here would throw at the ToLower call below, and the catch would return
        // Failed.
        var bluetoothDevice = await this.valnenexBluetoothDevice.FromBluetoothAddressAsync(bluetoothMac);
        if (bluetoothDevice == null)
        {
          if (this.Logger.IsEnabled(LogLevel.Error))
          {
            LoggerExtensions.LogError(this.Logger, "DefaultAsync Failed to get BluetoothClassic Device from MAC: {@BluetoothMac}", bluetoothMac);
          }

          return DevicePairingResultStatus.Failed;
        }

        BluetoothLEDevice bluetoothLEDevice = null;
        // The name is lowercased before the check, so it matches only if
        // DeviceNameConstants.Vfocus2 is written in lower case. Devices whose name contains it
        // skip the LE lookup and are paired as Classic.
        if (!bluetoothDevice.Name.ToLower().Contains(DeviceNameConstants.Vfocus2))
        {
          bluetoothLEDevice = await this.valnenexBluetoothLEDevice.FromBluetoothAddressAsync(bluetoothMac);
        }


        // Stays Failed unless one of the branches below runs PairAsync.
        var result2 = DevicePairingResultStatus.Failed;

        // An LE device takes priority: when the LE lookup finds one, it is paired over LE and the
        // Classic branch is not tried.
        if (bluetoothLEDevice != null)
        {
          if (this.Logger.IsEnabled(LogLevel.Information))
          {
            LoggerExtensions.LogInformation(this.Logger, "DefaultAsync Pairing BLE Device: {@BluetoothDeviceName}", bluetoothDevice.Name);
          }

          var bluetoothLEDeviceCustomPairing = bluetoothLEDevice.DeviceInformation.Pairing.Custom;
          bluetoothLEDeviceCustomPairing.PairingRequested += this.OnCustomPairingRequested;
          var devicePairingResult = await bluetoothLEDeviceCustomPairing.PairAsync(DevicePairingKinds.ConfirmOnly);
          bluetoothLEDeviceCustomPairing.PairingRequested -= this.OnCustomPairingRequested;
          result2 = devicePairingResult.Status;
          if (this.Logger.IsEnabled(LogLevel.Information))
          {
            LoggerExtensions.LogInformation(this.Logger, "DefaultAsync Result BluetoothClassic Device: {@ResultStatus}", result2);
          }

          if (result2 == DevicePairingResultStatus.Paired)
          {
            await this.InitiateBluetoothLEConnectionAsync(bluetoothLEDevice).ConfigureAwait(false);
          }
        }
        else if (bluetoothDevice != null)
        {
          if (this.Logger.IsEnabled(LogLevel.Information))
          {
            LoggerExtensions.LogInformation(this.Logger, "DefaultAsync Pairing BluetoothClassic Device: {@BluetoothDeviceName}", bluetoothDevice.Name);
          }

          var bluetoothDeviceCustomPairing = bluetoothDevice.DeviceInformation.Pairing.Custom;
          bluetoothDeviceCustomPairing.PairingRequested += this.OnCustomPairingRequested;
          var devicePairingResult = await bluetoothDeviceCustomPairing.PairAsync(DevicePairingKinds.ConfirmOnly);
          bluetoothDeviceCustomPairing.PairingRequested -= this.OnCustomPairingRequested;
          result2 = devicePairingResult.Status;
          if (this.Logger.IsEnabled(LogLevel.Information))
          {
            LoggerExtensions.LogInformation(this.Logger, "DefaultAsync Result BluetoothClassic Device: {@ResultStatus}", result2);
          }

          if (result2 == DevicePairingResultStatus.Paired)
          {
            await this.InitiateBluetoothConnectionAsync(bluetoothDevice).ConfigureAwait(false);
          }
        }

        return result2;
      }
      catch (Exception exc)
      {
        if (this.Logger.IsEnabled(LogLevel.Error))
        {
          LoggerExtensions.LogError(this.Logger, exc.Message);
        }

        return result1;
      }
    }

    /// <summary>
    /// Accepts every pairing request it receives without checking its kind; it is attached only
    /// while a pairing call is in progress.
    /// </summary>
    private void OnCustomPairingRequested(DeviceInformationCustomPairing sender, DevicePairingRequestedEventArgs args)
    {
      args.Accept();
    }

    /// <summary>
    /// Holds the string codes that PairAsync compares pairingType against; any other value takes
    /// the default path.
    /// </summary>
    public struct BluetoothPairingType
    {
      public const string BluetoothLE = "1"; //BT 4.0 / LE
      public const string Classic = "2"; // BT 2.1 - 3.0
    }
  }
}
