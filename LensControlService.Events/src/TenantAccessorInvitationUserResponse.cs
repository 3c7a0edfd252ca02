/*
 * Event carrying an invitation response and an Id, which default to Unknown and an empty string
 * when unset.
 */
namespace LensControlService.Events;

public record TenantAccessorInvitationUserResponse : IEvent
{
    public TenantAccessorInvitationUserResponseType ResponseType { get; init; } = TenantAccessorInvitationUserResponseType.Unknown;
    public string Id { get; init; } = string.Empty;
}

public enum TenantAccessorInvitationUserResponseType
{
    /// <summary>
    /// Value zero, so also the enum's default.
    /// </summary>
    Unknown,
    Accepted,
    Declined,
}
