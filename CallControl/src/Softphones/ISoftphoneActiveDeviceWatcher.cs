/*
 * Reports changes to a softphone's active audio device through one event, and is disposable.
 */
using System;

namespace CallControl.Softphones;

public interface ISoftphoneActiveDeviceWatcher : IDisposable
{
    event Action<ActiveAudioDeviceOnSoftphone> activeAudioDeviceChanged;
}
