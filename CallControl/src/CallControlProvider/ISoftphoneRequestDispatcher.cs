/*
 * Forwards call requests to the softphone plugin named by pluginId, mirroring the IPlugin Send
 * methods with a plugin id added. Mute applies per plugin and carries no call id.
 */
using System;

namespace CallControl.CallControlProvider;

public interface ISoftphoneRequestDispatcher
{
    void SendSetMuteRequest(Guid pluginId, bool isMuted);
    void SendAnswerCallRequest(Guid pluginId, Guid callId);
    void SendEndCallRequest(Guid pluginId, Guid callId);
    void SendHoldCallRequest(Guid pluginId, Guid callId);
    void SendFlashRequest(Guid pluginId, Guid callId);
    void SendResumeCallRequest(Guid pluginId, Guid callId);
    void SendRejectCallRequest(Guid pluginId, Guid callId); 
}
