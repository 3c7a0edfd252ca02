/*
 * Wraps Task.Delay so that waits can be replaced in tests.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace LensControlService.Utilities.Wrappers
{
    public interface ITaskHelper
    {
        Task Delay(TimeSpan delay, CancellationToken cancellationToken);
    }
}
