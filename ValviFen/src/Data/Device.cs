/*
 * Device holds the state of one device for the pages, with every string defaulting to empty rather
 * than null. PairingStatus lists the states of the pairing view.
 */
namespace ValviFen.Data;

public class Device
{
    public string MacAddress { get; set; } = string.Empty;
    public bool Attached { get; set; }
    public string DeviceId { get; set; } = string.Empty;
    public string DeviceName { get; set; } = string.Empty;
    public string PairingType { get; set; } = string.Empty;
    public string PathToImage { get; set; } = string.Empty;
}

public enum PairingStatus
{
    FirstConnect,
    Loading,
    Successful,
    Failed
}
