namespace LensControlService.Utilities.Wrappers;

/// <summary> Task.Delay, as the service waits. </summary>
public class TaskHelper : Interfaces.ITaskHelper
{
    public Task Delay(TimeSpan delay, CancellationToken cancellationToken) => Task.Delay(delay, cancellationToken);
}
