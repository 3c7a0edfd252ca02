using System.Management;

namespace LensControlService.Utilities.Wrappers.EventWatcher
{
    /// <summary>
    /// A WMI object whose properties are read as strings; a missing or empty property reads as null.
    /// </summary>
    public class ManagementBaseObjectWrapper : Interfaces.IManagementBaseObject
    {
        private readonly ManagementBaseObject managementBaseObject;

        public ManagementBaseObjectWrapper(ManagementBaseObject managementBaseObject)
        {
            this.managementBaseObject = managementBaseObject;
        }

        public string GetPropertyValue(string propertyName) => managementBaseObject[propertyName]?.ToString();

        public Interfaces.IManagementBaseObject GetPropertyBaseObject(string propertyName) =>
            new ManagementBaseObjectWrapper((ManagementBaseObject)managementBaseObject[propertyName]);
    }
}
