/*
 * Supplies optional application and lens names; either may be null when unknown.
 */
using System.Diagnostics.CodeAnalysis;

namespace LensControlService.Utilities
{
    public interface IEnvironmentProvider
    {
        [MaybeNull, AllowNull]
        string Application { get; }

        [MaybeNull, AllowNull]
        string Lens { get; }
    }
}
