/*
 * Holds the messages a client sends about softphone calls. The socket server turns InCall into
 * SoftphoneInCallUpdated and CallEvent into CallEventReceived, and the latter uses only CallId,
 * DeviceId and Name from CallEventInfo.
 */
using LensControlService.JsonMessageClient;
using LensControlService.Utilities;

namespace LensControlService.LensServiceApi.Messages.Api;

/// <summary>
/// Whether the user is in a softphone call.
/// </summary>
public record InCall : LensClientApiMessage
{
  public bool IsInCall { get; init; }
}

/// <summary>
/// A change of a softphone call.
/// </summary>
public record CallEvent : LensClientApiMessage
{
  /// <summary>
  /// When the JSON has no CallEventInfo, this defaults to an empty record, so handlers can read its
  /// fields.
  /// </summary>
  public CallEventInfo CallEventInfo { get; init; } = new();
}

public record CallEventInfo
{
  public string CallId { get; init; } = string.Empty;
  public string DeviceId { get; init; } = string.Empty;
  public CallDirection Direction { get; init; }
  public int Duration { get; init; }
  public string EventTime { get; init; } = string.Empty;
  public CallLineType LineType { get; init; }
  public CallStateName Name { get; init; }
  public string PluginId { get; init; } = string.Empty;
  public string SessionId { get; init; } = string.Empty;
  public string SoftphoneVersion { get; init; } = string.Empty;
  public string Source { get; init; } = string.Empty;
  public string Type { get; init; } = string.Empty;
  public CallUserAction UserAction { get; init; }
}
