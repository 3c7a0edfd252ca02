using CallControl.Plugins;
using CallControlProvider.CallControllers;
using Microsoft.Extensions.Logging;
using System;

namespace CallControl.CallControlProvider
{
    /// <summary>
    /// The call control provider for Bluetooth headsets: each call is registered with the system's call API through
    /// one WindowsSystemCallController, so the headset's call buttons reach the app.
    /// </summary>
    internal class WindowsSystemCallControlProvider : ICallControlProvider
    {
        private readonly WindowsSystemCallController callController;

        public WindowsSystemCallControlProvider(ILoggerFactory loggerFactory)
        {
            this.callController = new WindowsSystemCallController(loggerFactory);
        }

        public void ConnectActiveDevice(IDevice device)
        {
            this.callController.ConnectToController(device);
        }

        public void DisconnectActiveDevice()
        {
            this.callController.DisconnectController();
        }

        public ICall CreateIncomingCall(Guid pluginId, Guid callId, string contactName, string contactNumber,
            Uri contactImage, string callDetails, Uri ringtone)
        {
            return this.callController.CreateVoipCall(pluginId, callId, CallType.IncomingCall);
        }

        public ICall CreateOutgoingCall(Guid pluginId, Guid callId, string contactName)
        {
            return this.callController.CreateVoipCall(pluginId, callId, CallType.OutgoingCall);
        }

        /// <summary>
        /// The system's call API carries no mute state, so the controller shows none.
        /// </summary>
        public void SetCallMuted(bool isMute)
        {
            if (isMute)
                this.callController.Muted();
            else
                this.callController.Unmuted();
        }
    }
}
