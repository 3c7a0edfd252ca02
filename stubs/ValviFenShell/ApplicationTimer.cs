// Stand-in for the WinUI app's idle timer, because its implementation is not in the project: a one-shot
// System.Timers.Timer of ApplicationTimerIntervalInSeconds. Handlers are added to the inner timer, so the sender
// is that timer, as App.OnTimerElapsed expects.
using System.Timers;
using LensControlService.Utilities;

namespace ValviFen;

public sealed class ApplicationTimer(IConfiguration configuration) : IApplicationTimer, IDisposable
{
    private readonly System.Timers.Timer timer = new(TimeSpan.FromSeconds(configuration.GetValue("ApplicationTimerIntervalInSeconds", 120.0))) { AutoReset = false };

    public event ElapsedEventHandler Elapsed
    {
        add => timer.Elapsed += value;
        remove => timer.Elapsed -= value;
    }

    public void Reset()
    {
        timer.Stop();
        timer.Start();
    }

    public void Start() => timer.Start();

    public void Stop() => timer.Stop();

    public void Dispose() => timer.Dispose();
}
