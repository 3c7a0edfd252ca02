/*
 * Display name per plugin as constants; field names line up with the PluginGuid and PluginId
 * entries.
 */
namespace CallControl.Plugins;

public class PluginName
{
    public const string AVAYA_ONE_X_AGENT = "Avaya one-X Agent";
    public const string JABBER = "Cisco Jabber";
    public const string TEAMS = "Microsoft Teams";
    public const string WEBEX = "Webex";
    public const string ZOOM = "Zoom";
    public const string AVAYA_WORKPLACE = "Avaya Workplace";
}
