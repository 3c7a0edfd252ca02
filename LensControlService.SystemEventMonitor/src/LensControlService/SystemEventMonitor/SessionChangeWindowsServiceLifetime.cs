/*
 * Publishes a SessionEvent on the bus when the Service Control Manager reports a session logon or
 * a console connect, then lets the base Windows service lifetime handle the change as usual. The
 * constructor turns on session-change notifications and opens the one bus subscription used for
 * publishing, which Dispose releases. Every other change reason is only logged.
 */
using System.ServiceProcess;
using LensControlService.Events;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LensControlService.SystemEventMonitor;

/// <summary>
/// The Windows service's lifetime, which also publishes the users' session logons and console
/// connects on the bus. The Service Control Manager reports session changes only to a service that
/// asks for them.
/// </summary>
public sealed class SessionChangeWindowsServiceLifetime : WindowsServiceLifetime
{
    private readonly ILogger<SessionChangeWindowsServiceLifetime> logger;
    private readonly ISubscription subscription;

    public SessionChangeWindowsServiceLifetime(IHostEnvironment environment, IHostApplicationLifetime applicationLifetime,
        ILoggerFactory loggerFactory, IOptions<HostOptions> optionsAccessor,
        IOptions<WindowsServiceLifetimeOptions> windowsServiceOptionsAccessor, IBus eventBus)
        : base(environment, applicationLifetime, loggerFactory, optionsAccessor, windowsServiceOptionsAccessor)
    {
        logger = loggerFactory.CreateLogger<SessionChangeWindowsServiceLifetime>();
        // Set in the constructor because ServiceBase refuses this change once the service has
        // started.
        CanHandleSessionChangeEvent = true;
        subscription = eventBus.Subscribe(nameof(SessionChangeWindowsServiceLifetime));
    }

    protected override void OnSessionChange(SessionChangeDescription changeDescription)
    {
        logger.LogInformation("Session {SessionId} changed: {Reason}", changeDescription.SessionId, changeDescription.Reason);
        // Logoff, lock, unlock, remote connects and the other reasons map to null, so nothing is
        // published for them.
        SessionEventType? sessionEventType = changeDescription.Reason switch
        {
            SessionChangeReason.SessionLogon => SessionEventType.SessionLogon,
            SessionChangeReason.ConsoleConnect => SessionEventType.ConsoleConnect,
            _ => null
        };
        if (sessionEventType is { } type)
        {
            // The event carries only its kind; the session id appears in the log line alone.
            subscription.Publish(new SessionEvent { SessionEventType = type });
        }

        base.OnSessionChange(changeDescription);
    }

    protected override void Dispose(bool disposing)
    {
        // A finalizer pass, with disposing false, leaves the managed subscription untouched.
        if (disposing)
        {
            subscription.Dispose();
        }

        base.Dispose(disposing);
    }
}
