/// <summary>
/// Holds an init-only integer status code that defaults to zero.
/// </summary>
public record ResponseStatus
{
    public int Code { get; init; }
}
