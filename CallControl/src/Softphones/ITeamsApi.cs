using CallControl.CallControlProvider;
using System;

namespace CallControl.Softphones;

/// <summary>
/// TEAMS Integration API provides the softphone control services, e.g. initialization/shutting down, sending commands, and receiving events (callbacks).
/// </summary>
public interface ITeamsApi
{
    /// <summary>
    /// Teams API events.
    /// </summary>
    event Action<TeamsEvent> teamsEvent;

    /// <summary>
    /// Initialize TEAMS Integration API service.
    /// </summary>
    /// <param name="callController">Call controller implementer.</param>
    void Initialize(ICallController callController);

    /// <summary>
    /// Teams API shutdown.
    /// </summary>
    void Shutdown();
    
    /// <summary>
    /// Used to control the device in teams, such as: hanging up, answering, etc.
    /// </summary>
    /// <param name="command"></param>
    void SendCommand(TeamsCommand command);
}
