using Microsoft.Extensions.Logging;

namespace CallControl.Plugin.Jabber
{
    public interface IJabberLegacyHostPipeClient : IDisposable
    {
        void Start();
        void Stop();
    }

    /// <summary>
    /// The client for a legacy Jabber host pipe, beside JabberPipeServer. The first commit holds neither that pipe's
    /// name nor its protocol, so there is nothing to connect to: Start and Stop only log, and Jabber is served by the
    /// pipe server alone.
    /// </summary>
    public sealed class JabberLegacyHostPipeClient(ILogger<JabberLegacyHostPipeClient> logger, IJabberPipeServer jabberPipeServer)
        : IJabberLegacyHostPipeClient
    {
        public void Start()
        {
            logger.LogDebug("No legacy Jabber host pipe is known; Jabber is served through {Server} only", jabberPipeServer.GetType().Name);
        }

        public void Stop()
        {
            logger.LogDebug("Legacy Jabber host pipe client stopped");
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
