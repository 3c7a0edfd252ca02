using CallControl.Plugins;
using Microsoft.Extensions.Logging;

namespace CallControl.Plugin.Jabber
{
    /// <summary>
    /// Creates the Jabber plugin for the Jabber entry of the plugin list.
    /// </summary>
    public class JabberPluginFactory(ILoggerFactory loggerFactory) : IPluginFactory
    {
        public bool CanCreate(PluginInfo info) => info.Guid == PluginGuid.JABBER;

        public IPlugin Create(PluginInfo info) => new JabberPlugin(loggerFactory, info.Guid, info.PluginId, info.Name);
    }
}
