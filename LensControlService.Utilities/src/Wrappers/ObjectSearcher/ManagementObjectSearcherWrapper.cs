using System.Management;

namespace LensControlService.Utilities.Wrappers.ObjectSearcher
{
    /// <summary>
    /// Runs one WQL query; the objects it returns are wrapped and each must be disposed.
    /// </summary>
    public class ManagementObjectSearcherWrapper : Interfaces.IManagementObjectSearcher
    {
        private readonly ManagementObjectSearcher searcher;

        public ManagementObjectSearcherWrapper(string wqlQuery)
        {
            searcher = new ManagementObjectSearcher(wqlQuery);
        }

        public IEnumerable<Interfaces.IManagementObject> Get() =>
            searcher.Get().Cast<ManagementObject>().Select(found => new ManagementObjectWrapper(found));

        public void Dispose() => searcher.Dispose();
    }
}
