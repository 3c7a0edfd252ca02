/*
 * Exposes a single read-only legacy device identifier string.
 */
namespace LensControlService.Interfaces;

public interface IMacLegacyRepository
{
    string LegacyDeviceId { get; }
}
