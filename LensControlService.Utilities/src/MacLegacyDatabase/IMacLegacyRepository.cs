/*
 * Exposes a device ID read from legacy storage, which may be null.
 */
using System.Diagnostics.CodeAnalysis;

namespace LensControlService.Utilities.MacLegacyDatabase
{
    public interface IMacLegacyRepository
    {
        [MaybeNull, AllowNull]
        string LegacyDeviceId { get; }
    }
}
