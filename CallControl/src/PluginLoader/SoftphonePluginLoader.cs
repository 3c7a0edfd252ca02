/*
 * Builds a plugin from its description using the first injected factory whose CanCreate accepts
 * it. When no factory accepts, LoadPlugin returns null.
 */
using System.Collections.Generic;
using System.Linq;
using CallControl.Plugins;

namespace CallControl.PluginLoader;

public class SoftphonePluginLoader : IPluginLoader
{
    private readonly IEnumerable<IPluginFactory> pluginFactories;

    public SoftphonePluginLoader(IEnumerable<IPluginFactory> pluginFactories)
    {
        this.pluginFactories = pluginFactories;
    }

    public IPlugin? LoadPlugin(PluginInfo pluginInfo)
    {
        var softphone = pluginFactories.FirstOrDefault(f => f.CanCreate(pluginInfo))?.Create(pluginInfo);
        return softphone ?? null;
    }
}
