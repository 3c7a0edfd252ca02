namespace LensControlService.Utilities.Wrappers.Process
{
    /// <summary>
    /// The static process lookups behind the service's IStaticProcess.
    /// </summary>
    public class StaticProcessWrapper : Interfaces.IStaticProcess
    {
        [Obsolete("This method is obsolete, because it's not mockable in tests, please use GetMockableProcessesByName")]
        public System.Diagnostics.Process[] GetProcessesByName(string name) => System.Diagnostics.Process.GetProcessesByName(name);

        public Interfaces.IProcess[] GetMockableProcessesByName(string name) =>
            System.Diagnostics.Process.GetProcessesByName(name).Select(found => (Interfaces.IProcess)new ProcessWrapper(found)).ToArray();

        /// <summary>
        /// Throws ArgumentException when no process has this id.
        /// </summary>
        public Interfaces.IProcess GetProcessById(int processId) => new ProcessWrapper(System.Diagnostics.Process.GetProcessById(processId));
    }
}
