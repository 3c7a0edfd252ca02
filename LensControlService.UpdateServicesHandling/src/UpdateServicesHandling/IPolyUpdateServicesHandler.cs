/*
 * Contract for finding matching update services and disabling them until cancellation.
 */
namespace LensControlService.UpdateServicesHandling;

public interface IPolyUpdateServicesHandler
{
    Task DetectAndDisablePolyUpdateServicesAsync(CancellationToken cancellationToken);
} 
