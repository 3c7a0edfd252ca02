namespace LensControlService.JsonMessageClient;

/// <summary>
/// Represents an encrypted message that can be serialized to / from JSON.
/// </summary>
public record EncryptedMessage(string D);
