using LensControlService.Utilities.Messaging;

namespace LensControlService.JsonMessageClient;

/// <summary>
/// A message exchanged as JSON with the service; its Type, the record's name, tells the receiver
/// which message it is.
/// </summary>
public abstract record JsonMessage : IMessage
{
    public string Type => GetType().Name;
}

/// <summary>
/// A message of the service's client API.
/// </summary>
public abstract record LensClientApiMessage : JsonMessage;
