/*
 * Process names per plugin as string constants; plugins with several possible names get numbered
 * fields, which suit the string list in PluginInfo.ProcessNames.
 */
namespace CallControl.Plugins;

public class PluginProcessName
{
    public const string AVAYA_ONE_X_AGENT = "OneXAgentUI";
    public const string JABBER_1          = "CiscoJabber";
    public const string TEAMS_1           = "ms-teams";
    public const string TEAMS_2           = "msteams";
    public const string TEAMS_3           = "Teams";
    public const string WEBEX_1           = "Webex";
    public const string WEBEX_2           = "CiscoCollabHost";
    public const string ZOOM              = "Zoom";
    public const string ZOOM_2            = "zoom.us";
    public const string AVAYA_WORKPLACE   = "Avaya IX Workplace";
    public const string AVAYA_WORKPLACE_2 = "Avaya Workplace";
    /// <summary>
    /// This value is AVAYA_WORKPLACE cut to its first 15 characters, so it matches the shortened
    /// name.
    /// </summary>
    public const string AVAYA_WORKPLACE_3 = "Avaya IX Workpl";  // Maximum 15 characters is returned from the OS process
}
