using System.Management;

namespace LensControlService.Utilities.Wrappers.ObjectSearcher
{
    /// <summary>
    /// A WMI object found by a query; its properties are read as strings.
    /// </summary>
    public class ManagementObjectWrapper : Interfaces.IManagementObject
    {
        private readonly ManagementObject managementObject;

        public ManagementObjectWrapper(ManagementObject managementObject)
        {
            this.managementObject = managementObject;
        }

        public string GetPropertyValue(string propertyName) => managementObject[propertyName]?.ToString();

        public void Dispose() => managementObject.Dispose();
    }
}
