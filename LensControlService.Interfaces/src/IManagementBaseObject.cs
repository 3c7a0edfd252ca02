/*
 * Reads properties either as strings or as nested objects of this same interface type.
 */
namespace LensControlService.Interfaces;

public interface IManagementBaseObject
{
    string GetPropertyValue(string propertyName);
    
    IManagementBaseObject GetPropertyBaseObject(string propertyName);
}
