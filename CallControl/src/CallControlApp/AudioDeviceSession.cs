using CallControl.Plugins;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using System.Collections.Immutable;

namespace CallControlApp
{
    /// <summary>
    /// This wraps one NAudio session and exposes it through the SDK interface.
    /// </summary>
    public class AudioDeviceSession : IDeviceAudioSession
    {

        public AudioDeviceSession(AudioSessionControl audioSession)
        {
            // The session is held by reference, so State and the process ID are read live on each
            // access. An AudioSessionState missing from statesMap makes State throw
            // KeyNotFoundException.
            this.audioSession = audioSession;
        }

        /// <summary>
        /// State of the session. 
        /// Returns enum member found by the audioSession.State acting as Key within statesMap.
        /// </summary>
        public DeviceAudioSessionState State => statesMap[audioSession.State];

        /// <summary>
        /// Returns ID of the process owning the audio session.
        /// </summary>
        public uint GetProcessID => audioSession.GetProcessID;

        /// <summary>
        /// Reference to the complete audio session of the audio device.
        /// Contains all the information, but for SDK's
        /// purpose it is mapped to the general device's audio session of the audio device.
        /// </summary>
        private readonly AudioSessionControl audioSession;

        /// <summary>
        /// Map used for mapping session state of the audio device using the NAudio API
        /// to general SDK state of the audio session defined in DeviceAudioSessionState.cs.
        /// The map is used in the State property getter.
        /// </summary>
        private readonly Dictionary<AudioSessionState, DeviceAudioSessionState> statesMap = new Dictionary<AudioSessionState, DeviceAudioSessionState>()
        {
          { AudioSessionState.AudioSessionStateActive, DeviceAudioSessionState.Active } ,
          { AudioSessionState.AudioSessionStateInactive, DeviceAudioSessionState.Inactive } ,
          { AudioSessionState.AudioSessionStateExpired, DeviceAudioSessionState.Expired }
        };
    }
}
