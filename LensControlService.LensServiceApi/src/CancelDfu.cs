using System;
using System.Text.Json.Serialization;
using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// Cancel the DFU session with the specified ID
/// </summary>
public record CancelDfu() : JsonMessage
{
  /// <summary>
  /// Gets the DFU request ID to be canceled
  /// </summary>
  public Guid DfuRequestId { get; init; }
}
