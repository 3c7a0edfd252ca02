using System.Collections.Generic;
using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// A client introduces itself with a unique name and the message types it wants to receive.
/// </summary>
public record RegisterClient : LensClientApiMessage
{
  public string Name { get; init; } = string.Empty;

  public List<string> Subscriptions { get; init; } = [];

  public RegisterClient SubscribeTo<TMessage>() where TMessage : JsonMessage
  {
    Subscriptions.Add(typeof(TMessage).Name);
    return this;
  }
}

/// <summary>
/// The service's answer to RegisterClient.
/// </summary>
public record ClientRegistered : LensClientApiMessage
{
  public string Name { get; init; } = string.Empty;
  public string ServiceProductName { get; init; } = string.Empty;
  public string ServiceVersion { get; init; } = string.Empty;
}
