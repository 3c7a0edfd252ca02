/*
 * Fixed GUIDs, one per plugin; static readonly because a Guid cannot be const. Field names match
 * PluginId and PluginName, so one name gives a plugin's GUID, int ID and display name.
 */
namespace CallControl.Plugins;

public class PluginGuid
{
    public static readonly Guid AVAYA_ONE_X_AGENT  = new Guid("58D3DB71-90EA-43DE-A89F-5FF4A3D88713");
    public static readonly Guid JABBER             = new Guid("8E3C249D-B268-4DC1-9249-B8F555F2DF7F");
    public static readonly Guid TEAMS              = new Guid("7D4B178E-A486-41AF-91DB-512A743698B4");
    public static readonly Guid WEBEX              = new Guid("D4AE138C-D157-45C0-8138-A7E444F1CE6E");
    public static readonly Guid ZOOM               = new Guid("F2AA7FC1-05E4-4590-86B4-210E72844F8F");
    public static readonly Guid AVAYA_WORKPLACE    = new Guid("A1B2C3D4-E5F6-4A5B-8C9D-0E1F2A3B4C5D");
}
