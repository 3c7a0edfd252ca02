/*
 * Wraps one CallControlSdkCallController, created in the constructor, and shares it with the Teams
 * API and with every VoipCall this provider creates. Connecting a device connects the controller
 * before the Teams API is initialized with it. Disconnecting runs in the reverse order.
 */
using CallControl.CallControlProvider;
using CallControl.Plugins;
using CallControl.Softphones;
using CallControlProvider.CallControllers;
using CallControlSDK;
using Microsoft.Extensions.Logging;
using System;

namespace CallControl.CallControlProvider
{
    public class CcSdkCallControlProvider : ICallControlProvider
    {
        private readonly ILoggerFactory loggerFactory;

        private CallControlSdkCallController? callController;
        private readonly ITeamsApi? teamsApi;
        
        /// <summary>
        /// The teamsApi argument may be null in practice, since every use below goes through the
        /// null-conditional operator.
        /// </summary>
        public CcSdkCallControlProvider(ILoggerFactory loggerFactory, ITeamsApi teamsApi)
        {
            this.loggerFactory = loggerFactory;
            this.teamsApi = teamsApi;

            this.callController = new CallControlSdkCallController(loggerFactory);
        }

        public void ConnectActiveDevice(IDevice device)
        {
            this.callController!.ConnectToController(device);
            // The Teams API is handed the controller only after ConnectToController has returned,
            // which waits up to the SDK timeouts for the connection and exclusive-mode events.
            this.teamsApi?.Initialize(this.callController);
        }

        public void DisconnectActiveDevice()
        {            
            // The Teams API shuts down before the controller disconnects, so it stops using the
            // controller while the headset is still connected.
            this.teamsApi?.Shutdown();
            this.callController!.DisconnectController();
        }

        public ICall CreateIncomingCall(Guid pluginId, Guid callId, string contactName, string? contactNumber,
            Uri? contactImage, string? callDetails, Uri? ringtone)
        {
            string uuid = callId.ToString();

            // Every call gets the same shared controller, so state changes from any call go to the
            // one connected headset.
            return new VoipCall(callController!, pluginId, callId, contactName, CallType.IncomingCall, loggerFactory.CreateLogger<VoipCall>());
        }

        public ICall CreateOutgoingCall(Guid pluginId, Guid callId, string contactName)
        {
            string uuid = callId.ToString();

            return new VoipCall(callController!, pluginId, callId, contactName, CallType.OutgoingCall, loggerFactory.CreateLogger<VoipCall>());
        }

        public void SetCallMuted(bool isMute)
        {
            // This only pushes the mute indicator to the headset through the controller; when the
            // controller is null, nothing happens.
            if (isMute)
                callController?.Muted();
            else
                callController?.Unmuted();
        }
    }
}
