/*
 * Creates incoming and outgoing ICall objects for a plugin, and handles mute and which IDevice is
 * connected as active.
 */
using CallControl.Plugins;
using System;

namespace CallControl.CallControlProvider;

public interface ICallControlProvider
{
    /// <summary>
    /// Nested enum, referenced as ICallControlProvider.ProviderType.
    /// </summary>
    enum ProviderType { Usb, Bluetooth }

    ICall CreateIncomingCall(Guid pluginId, Guid callId, string contactName, string contactNumber, 
                             Uri contactImage, string callDetails, Uri ringtone);
    ICall CreateOutgoingCall(Guid pluginId, Guid callId, string contactName);

    void SetCallMuted(bool isMute);

    void ConnectActiveDevice(IDevice device);
    void DisconnectActiveDevice();
}
