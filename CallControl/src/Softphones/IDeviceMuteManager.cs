/*
 * Links mute between one registered device and the active plugins. UnregisterDevice takes no
 * argument, so a single device is registered at a time. SDK mute events and mixer commands are
 * handled per plugin, the latter through an ICallManager.
 */
using System;
using CallControl.CallManager;
using CallControl.Plugins;

namespace CallControl.Softphones;

public interface IDeviceMuteManager : IDisposable
{
    void RegisterDevice(IDevice device, Guid pluginGuid);
    void UnregisterDevice();

    void AddActivePluginGuid(IPlugin plugin);
    void RemoveActivePluginGuid(IPlugin plugin);

    void ProcessCCSDKMuteEvent(IPlugin plugin, bool isMuted);
    void ProcessMixerMuteCommand(ICallManager callManager, IPlugin plugin);
    void ProcessMixerUnmuteCommand(ICallManager callManager, IPlugin plugin);
}
