using System.Diagnostics.CodeAnalysis;

namespace LensControlService.Interfaces;

/// <summary>
/// The application (host) environment and the Lens cloud environment; both may be null when not
/// configured.
/// </summary>
public interface IEnvironmentProvider
{
    [MaybeNull, AllowNull]
    string Application { get; }

    [MaybeNull, AllowNull]
    string Lens { get; }
}
