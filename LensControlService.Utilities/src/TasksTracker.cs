using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace LensControlService.Utilities;

/// <summary>
/// Keeps references to background tasks so that shutdown can wait for them. The list is locked, as
/// the services add to it from their handlers and tasks at once.
/// </summary>
public class TasksTracker
{
    private readonly List<Task> tasks = new();

    public void Run(Func<Task> function)
    {
        Add(Task.Run(function));
    }

    public void Run(Action action)
    {
        Add(Task.Run(action));
    }

    public void Run<TResult>(Func<TResult> function)
    {
        Add(Task.Run(function));
    }

    /// <summary>
    /// LongRunning asks for a dedicated thread. With an async delegate, the tracked task is the
    /// unwrapped inner one, which completes when the delegate's work completes.
    /// </summary>
    public void RunLongRunning(Func<Task> function)
    {
        Add(Task.Factory.StartNew(function, TaskCreationOptions.LongRunning).Unwrap());
    }

    /// <summary>
    /// Completed tasks are pruned on every add, so the list grows only with tasks still running.
    /// </summary>
    public Task Add(Task task)
    {
        lock (this.tasks)
        {
            RemoveCompleted();
            this.tasks.Add(task);
        }

        return task;
    }

    public void WaitForAllTasksToComplete(CancellationToken cancellationToken)
    {
        Task[] running;
        lock (this.tasks)
        {
            RemoveCompleted();
            running = this.tasks.ToArray();
        }

        // WaitAll throws AggregateException if any task faulted, and OperationCanceledException if
        // the token is cancelled.
        Task.WaitAll(running, cancellationToken);
    }

    private void RemoveCompleted()
    {
        this.tasks.RemoveAll(task => task.IsCompleted);
    }
}
