/*
 * Event payload whose properties are read by name as strings or nested objects.
 */
namespace LensControlService.Utilities.Wrappers.EventWatcher
{
    public interface IManagementBaseObject
    {
        string GetPropertyValue(string propertyName);
        IManagementBaseObject GetPropertyBaseObject(string propertyName);
    }
}
