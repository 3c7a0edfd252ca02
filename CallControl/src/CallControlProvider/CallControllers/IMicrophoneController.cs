/*
 * A disposable microphone handle that the call controller connects to a device, then opens and
 * closes.
 */
using CallControl.Plugins;
using System;
namespace CallControlProvider.CallControllers
{
    internal interface IMicrophoneController: IDisposable
    {
        void Connect(IDevice device);
        void Disconnect();
        void Open();
        void Close();
    }
}
