namespace LensControlService.DfuExecution.ServiceUpdate;

/// <summary> Updates the service itself to its newest release. </summary>
public interface ILensControlServiceUpdater
{
    Task TryUpdateLensControlServiceAsync(CancellationToken cancellationToken);
}
