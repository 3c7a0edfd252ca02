using CallControl.Plugins;
using System;
using System.Collections.Generic;

namespace CallControl.Softphones;

/// <summary>
/// Plugins manager
/// </summary>
public interface ISoftphonePluginManager
{
    /// <summary>
    /// The method to set active device for current softphone.
    /// </summary>
    /// <param name="dev">Audio device.</param>
    /// <param name="pluginGuid">Softphone's GUID.</param>
    /// <returns>true for success false for failed.</returns>
    bool SetActiveDevice(IDevice dev, Guid pluginGuid);
    /// <summary>
    /// Reset device for specified softphone.
    /// </summary>
    /// <param name="pluginGuid">Softphone's GUID.</param>
    void ResetActiveDevice(Guid pluginGuid);
    /// <summary>
    /// Gets the states of the supported plugins.
    /// </summary>
    ICollection<PluginState> GetSupportedPluginsStates();
    /// <summary>
    /// The method to get the specific plugin channel.
    /// </summary>
    /// <param name="pluginGuid">Plugin GUID</param>
    /// <returns>An <see cref="IPlugin"/> reference for specified softphone</returns>
    IPlugin GetPlugin(Guid pluginGuid);
    /// <summary>
    /// The method to get the plugin channel list.
    /// </summary>
    /// <returns><see cref="IPlugin"/> List</returns>
    IEnumerable<IPlugin> GetPluginList();
    /// <summary>
    /// The method to enable a specific Plugin.
    /// </summary>
    /// <param name="pluginGuid">Plugin GUID</param>
    /// <param name="isEnable">Whether to enable it.</param>
    /// <returns>
    /// true success false for failed
    /// </returns>
    bool EnablePlugin(Guid pluginGuid, bool isEnable);
}
