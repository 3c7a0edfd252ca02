namespace LensControlService.ValnenexDeviceApi;

/// <summary>
/// The device model is declared once, in LensControlService.PolyDeviceApi; the code also imports it
/// under this name. This type only makes the namespace exist for other assemblies, whose projects
/// add the PolyDeviceApi namespace as a global using.
/// </summary>
internal static class NamespaceMarker
{
}
