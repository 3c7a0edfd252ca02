/*
 * Integer ID per plugin; as const values they are copied into calling code when it compiles.
 */
namespace CallControl.Plugins;

public class PluginId
{
    public const int AVAYA_ONE_X_AGENT = 1100;
    public const int JABBER            = 3100;
    public const int TEAMS             = 4400;
    public const int WEBEX             = 4600;
    public const int ZOOM              = 4300;
    public const int AVAYA_WORKPLACE   = 4500;
}
