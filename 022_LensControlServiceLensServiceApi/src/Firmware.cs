namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// A firmware version available for a device.
/// </summary>
public record Firmware(string Version);
