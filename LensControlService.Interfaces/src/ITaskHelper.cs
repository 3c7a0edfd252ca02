/*
 * Wraps a cancellable delay behind an interface so that waits can be substituted.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace LensControlService.Interfaces;

public interface ITaskHelper
{
    public Task Delay(TimeSpan delay, CancellationToken cancellationToken);
}
