using System.Management;

namespace LensControlService.Utilities.Wrappers.EventWatcher
{
    /// <summary>
    /// A WMI event watcher behind the service's interface; each arriving event's object is passed on
    /// wrapped. Disposing the wrapper disposes the watcher.
    /// </summary>
    public class ManagementEventWatcherWrapper : Interfaces.IManagementEventWatcher
    {
        private readonly ManagementEventWatcher watcher;

        public event EventHandler<Interfaces.ManagementEventArgs> EventArrived;

        public ManagementEventWatcherWrapper(ManagementEventWatcher watcher)
        {
            this.watcher = watcher;
            this.watcher.EventArrived += HandleEventArrived;
        }

        public void Start() => watcher.Start();

        public void Stop() => watcher.Stop();

        public void Dispose()
        {
            watcher.EventArrived -= HandleEventArrived;
            watcher.Dispose();
        }

        private void HandleEventArrived(object sender, EventArrivedEventArgs e)
        {
            EventArrived?.Invoke(this, new Interfaces.ManagementEventArgs(new ManagementBaseObjectWrapper(e.NewEvent)));
        }
    }
}
