/*
 * Jabber pipe endpoint: start or stop it, send a JabberMessage, and observe OnJabberEvent.
 */
namespace CallControl.Plugin.Jabber
{
    public interface IJabberPipeServer : IDisposable
    {
        event Action<JabberMessage> OnJabberEvent;

        void Start();
        void Stop();
        void SendMessage(JabberMessage jabberMessage);
    }
}
