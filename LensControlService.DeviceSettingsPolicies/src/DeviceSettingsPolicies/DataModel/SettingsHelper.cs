/*
 * Turns one policy object into a name-to-value map by reflection over its public properties,
 * keeping only those whose current value is a string. A property is keyed by its SettingName
 * attribute when that name does not start with an underscore, and by its own property name
 * otherwise.
 */
namespace LensControlService.DeviceSettingsPolicies.DataModel;

using System.Reflection;
using CloudConnectivity.LensMessaging.DataModel;
using Utilities;

public class SettingsHelper
{
    public object? policy;
    /// <summary>
    /// This map persists across calls, so a second GetPropertiesMap call returns the same
    /// dictionary, with entries overwritten by key.
    /// </summary>
    private readonly Dictionary<string, string> mapPolicyProperties = new();

    public SettingsHelper(object incomingPolicy)
    {
        this.policy = incomingPolicy;
    }

    public Dictionary<string, string> GetPropertiesMap()
    {
        var properties = this.policy?.GetType().GetProperties();
        foreach (PropertyInfo propertyInfo in properties)
        {
            if (propertyInfo.GetValue(this.policy, null) is string value)
            {
                SettingNameAttribute? customSettingNameAttribute = propertyInfo.GetCustomAttributes(typeof(SettingNameAttribute), true)?.OfType<SettingNameAttribute>()?.FirstOrDefault();
                if (customSettingNameAttribute != null && !customSettingNameAttribute.Name.StartsWith('_'))
                {
                    this.mapPolicyProperties[customSettingNameAttribute.Name] = value;
                }
                else
                {
                    this.mapPolicyProperties[propertyInfo.Name] = value;
                }
            }
        }

        return this.mapPolicyProperties;
    }
}
