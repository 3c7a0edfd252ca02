/*
 * Builds zoo entity update messages from four kinds of input and sends each one through
 * LensMessageSender: device settings, MTR settings, application settings and device software
 * settings. For device settings, compound settings are first split into sub-settings. Reflection
 * then walks the Valnenex schema types, and each property that carries a SettingNameAttribute is
 * matched by name to a setting in the list. A match becomes a property wrapper whose PropertyData
 * holds the value, the constraint options and the mutability. Schemas that end up with no values
 * are pruned to null, and an update with nothing left is dropped. Raw values and options are
 * rewritten through a name-keyed translation table loaded in the constructor, and telemetry
 * settings are handed to ITelemetryConfigurationService.
 */
using LensControlService.CloudConnectivity.LensMessaging.DataModel;
using LensControlService.Events;
using LensControlService.Interfaces;
using LensControlService.Interfaces.Database;
using LensControlService.LensMessaging.TelemetryForwarder;
using LensControlService.ValnenexDeviceApi;
using LensControlService.Utilities.Logging;

using Microsoft.Extensions.Logging;

using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Globalization;
using System.Reflection;
using System.Text.Json;

using PropertyData = LensControlService.CloudConnectivity.LensMessaging.DataModel.PropertyData;

namespace LensControlService.LensMessaging.DeviceSettings
{
    internal class DeviceSettingsProcessor
    {
        /// <summary>
        /// Shared constraint option arrays. The same array instance goes into every property that
        /// uses it, so altering an element would change all of them.
        /// </summary>
        public static readonly string[] AllowFirmwareUpdatePostponeTimesConstraintsOptions = new string[] { "-1", "3", "0" };
        public static readonly string[] ReportBoolTypeEventsConstraintsOptions = new string[] { "true", "false" };
        /// <summary>
        /// Built once, during static initialisation, by GetStartEndTimeConstraints: the 24 strings
        /// "00:00:00" through "23:00:00".
        /// </summary>
        public static readonly string[] StartEndTimeConstraintOptions = GetStartEndTimeConstraints();
        public static readonly string[] CheckIntervalConstraintsOptions = new string[] { "300", "604800" };
        /// <summary>
        /// Maps each schema type to the setting names that reflection finds in it through
        /// SettingsFromProperties. SchemaHasSettings reads this map to decide whether a nested
        /// schema is worth building. A schema type missing from the map is treated as having no
        /// settings.
        /// </summary>
        public static readonly Dictionary<Type, IEnumerable<string>> AvailableSettings = new Dictionary<Type, IEnumerable<string>>
        {
            { typeof(GeneralSchema), SupportedSchemaSettings<GeneralSchema>() },
            { typeof(VideoSchema), SupportedSchemaSettings<VideoSchema>() },
            { typeof(AudioSchema), SupportedSchemaSettings<AudioSchema>() },
            { typeof(CustomSchema), SupportedSchemaSettings<CustomSchema>() },
            { typeof(CallControlSchema), SupportedSchemaSettings<CallControlSchema>() },
            { typeof(WirelessSchema), SupportedSchemaSettings<WirelessSchema>() },
            { typeof(ValnenexPerimeter), SupportedSchemaSettings<ValnenexPerimeter>() },
            { typeof(ManagementSchema), SupportedSchemaSettings<ManagementSchema>() },
            { typeof(DisplaySchema), SupportedSchemaSettings<DisplaySchema>() },
        };

        /// <summary>
        /// Translation table from DataModel/DeviceSetting.json. The outer key is a setting name,
        /// and the inner dictionary maps a key to a raw value. Lookups compare the inner value
        /// case-insensitively and return the key. It may be null if the JSON is the literal null,
        /// which is why every reader checks it.
        /// </summary>
        private ConcurrentDictionary<string, ConcurrentDictionary<string, string>> DeviceSettingsList { get; set; }

        private readonly ILogger<DeviceSettingsProcessor> logger;
        private readonly LensMessageSender lensMessageSender;
        private readonly IKeyValueDatabase keyDatabase;
        private readonly ITelemetryConfigurationService telemetryConfigurationService;

        /// <summary>
        /// The file is read and parsed synchronously, so a missing file or bad JSON throws out of
        /// the constructor. fileSystem is used only here and is not stored. Saved telemetry
        /// configuration is loaded last, after the translation table.
        /// </summary>
        internal DeviceSettingsProcessor(ILogger<DeviceSettingsProcessor> logger,
            LensMessageSender lensMessageSender,
            IKeyValueDatabase keyDatabase,
            IFileSystem fileSystem,
            ITelemetryConfigurationService telemetryConfigurationService)
        {
            this.logger = logger;
            this.lensMessageSender = lensMessageSender;
            this.keyDatabase = keyDatabase;
            this.telemetryConfigurationService = telemetryConfigurationService;
            string deviceSettingsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DataModel", "DeviceSetting.json");
            string data = fileSystem.ReadAllText(deviceSettingsPath);
            this.DeviceSettingsList = JsonSerializer.Deserialize<ConcurrentDictionary<string, ConcurrentDictionary<string, string>>>(data);

            telemetryConfigurationService.InitializeFromSavedConfiguration();
        }

        public void ProcessTelemetrySettings(DevicePolicyUpdateReceived policy)
        {
            // Telemetry policy handling is passed straight to the telemetry configuration service;
            // nothing here touches it.
            this.telemetryConfigurationService.ProcessTelemetrySettings(policy);
        }
        public void ProcessDeviceSettings(DeviceSettingsRead settingsList, DeviceInfoStateEntityData deviceInfo, bool includeNullValues)
        {
            // Compound settings are expanded before the schema walk so that their sub-settings can
            // be matched by name like ordinary settings. The with expression builds a copy with
            // the new list, leaving the caller's record unchanged.
            DeviceZooEntityUpdateData entityUpdateData = GetZooEntityUpdateData(settingsList with {Settings = ExpandCompoundSettings(settingsList)}, deviceInfo, includeNullValues);
            // This looks only at Valnenex's own properties whose type shares BaseStringProperty's
            // namespace. One non-null value is enough to send. An update with nothing but nulls is
            // logged and dropped.
            if (!SchemaNotEmptyOrNull(entityUpdateData.Data.Com.Valnenex))
            {
                // The whole update is serialised only for this trace line.
                logger.LogTrace("Skipping empty zoo entity update for device with lens device ID: {DeviceId}, EntityUpdateData: {EntityUpdateData} ", deviceInfo.DeviceId, JsonSerializer.Serialize(entityUpdateData));
                return;
            }

            logger.LogInformation("Sending zoo entity settings update to cloud for device with lens device ID: {DeviceId}", deviceInfo.DeviceId);
            this.lensMessageSender.SendZooEntityUpdateMessage(entityUpdateData);
        }

        public void ProcessMtrSettings(string mtrDeviceId, MtrSettingsRead mtrSettingsRead)
        {
            // Unlike the device path, there is no emptiness check here: if the MTR settings list
            // is empty, Mtr is null and the message is still sent.
            DeviceZooEntityUpdateData entityUpdateData = GetZooEntityForMtrSettings(mtrDeviceId, mtrSettingsRead);
            logger.LogInformation("Sending zoo entity MTR settings update to cloud for MTR device ID: {DeviceId}", mtrDeviceId);
            this.lensMessageSender.SendZooEntityUpdateMessage(entityUpdateData);
        }

        public void ProcessAppSettings(string applicationDeviceId, ApplicationSettingsUpdated cachedApplicationSettings)
        {
            // The cached telemetry fields are replaced with the telemetry service's current
            // values, so the report follows that service rather than the cache. The with copy
            // leaves the cached instance unchanged.
            ApplicationSettingsUpdated newApplicationSettings = cachedApplicationSettings with
            {
                TelemetryReportsEnabled = this.telemetryConfigurationService.GetCurrentTelemetryEnabled(),
                TelemetryReportsServer = this.telemetryConfigurationService.GetCurrentTelemetryServer()
            };
            DeviceZooEntityUpdateData entityUpdateData = GetZooEntityForApplicationSettings(applicationDeviceId, newApplicationSettings);
            logger.LogInformation("Sending zoo entity settings update to cloud for App with lens device ID: {ApplicationDeviceId}", applicationDeviceId);
            this.lensMessageSender.SendZooEntityUpdateMessage(entityUpdateData);
        }

        /// <summary>
        /// Always returns a schema, so every application update carries a management part. A
        /// missing TelemetryReportsEnabled is reported as false, and a null server as an empty
        /// string.
        /// </summary>
        private ManagementSchema GetApplicationManagementProperties(ApplicationSettingsUpdated settings)
        {
            return new ManagementSchema
            {
                ReportsEnabled = new BaseBoolProperty
                {
                    Data = new PropertyData<bool?>
                    {
                        Value = settings.TelemetryReportsEnabled.GetValueOrDefault(),
                        Mutable = true,
                        Readable = true,
                        Constraints = new ConstraintsData
                        {
                            Options = ReportBoolTypeEventsConstraintsOptions,
                        },
                    },
                },
                ReportsServer = new BaseStringProperty
                {
                    Data = new PropertyData<string>
                    {
                        Value = settings.TelemetryReportsServer ?? String.Empty,
                        Mutable = true,
                        Readable = true,
                    },
                },
            };
        }

        public void ProcessDeviceSoftwareSettings(string applicationDeviceId, DeviceSoftwareSettingsUpdated deviceSoftwareSettings)
        {
            // Software settings for the application's own device ID are ignored. Both IDs are
            // lowercased first, so "ABC" and "abc" count as equal.
            if (deviceSoftwareSettings.DeviceId.ToLower() == applicationDeviceId.ToLower())
            {
                return;
            }

            DeviceZooEntityUpdateData entityUpdateData = GetZooEntityForDeviceSoftwareSettings(deviceSoftwareSettings);
            logger.LogInformation("Sending zoo entity settings update to cloud for device software settings with device ID: {DeviceID}", deviceSoftwareSettings.DeviceId);
            // The null-conditional call means a missing sender makes this a no-op after logging.
            this.lensMessageSender?.SendZooEntityUpdateMessage(entityUpdateData);
        }

        /// <summary>
        /// The Valnenex root is filled by GetSchemaProperties; a null result becomes an empty
        /// Valnenex. The device schema is built afterwards, with allowPidOnly set to whether the
        /// root already holds any value. ValidateSchema turns a device schema with no values into
        /// null. The entity ID is lowercased.
        /// </summary>
        public DeviceZooEntityUpdateData GetZooEntityUpdateData(DeviceSettingsRead settingList, DeviceInfoStateEntityData deviceInfo, bool includeNullValues)
        {
            Valnenex valnenexProperties = GetSchemaProperties<Valnenex>(settingList, includeNullValues) ?? new Valnenex();
            DeviceZooEntityUpdateData zooEntityUpdateData = new()
            {
                EntityId = deviceInfo.DeviceId.ToLower(),
                Data = new Data()
                {
                    Com = new Com
                    {
                        Valnenex = valnenexProperties with {Device = ValidateSchema(GetDeviceProperties(settingList, deviceInfo.ProductId, SchemaNotEmptyOrNull(valnenexProperties)))},
                    },
                },
            };
            return zooEntityUpdateData;
        }

        public DeviceZooEntityUpdateData GetZooEntityForApplicationSettings(string applicationDeviceId, ApplicationSettingsUpdated cachedApplicationSettings)
        {
            // Audio and SoftwareUpdate are null when the cache lacks their values.
            // ManagementSchema is always present.
            DeviceZooEntityUpdateData zooEntityUpdateData = new()
            {
                EntityId = applicationDeviceId.ToLower(),
                Data = new Data()
                {
                    Com = new Com
                    {
                        Valnenex = new Valnenex
                        {
                            Audio = GetApplicationAudioProperties(cachedApplicationSettings),
                            SoftwareUpdate = GetApplicationSoftwareUpdateProperties(cachedApplicationSettings),
                            ManagementSchema = GetApplicationManagementProperties(cachedApplicationSettings),
                        },
                    },
                },
            };
            return zooEntityUpdateData;
        }
        public DeviceZooEntityUpdateData GetZooEntityForDeviceSoftwareSettings(DeviceSoftwareSettingsUpdated deviceSoftwareSettings)
        {
            // The software-update policy is built unconditionally. A parse failure in
            // GetSoftwareProperties throws out of this method.
            DeviceZooEntityUpdateData zooEntityUpdateData = new()
            {
                EntityId = deviceSoftwareSettings.DeviceId.ToLower(),
                Data = new Data()
                {
                    Com = new Com
                    {
                        Valnenex = new Valnenex
                        {
                            SoftwareUpdate = GetSoftwareProperties(deviceSoftwareSettings),
                        },
                    },
                },
            };
            return zooEntityUpdateData;
        }

        public DeviceZooEntityUpdateData GetZooEntityForMtrSettings(string mtrDeviceId, MtrSettingsRead mtrSettingsRead)
        {
            // Only the Mtr branch of the Valnenex root is set, and it is null for an empty
            // settings list.
            DeviceZooEntityUpdateData zooEntityUpdateData = new()
            {
                EntityId = mtrDeviceId.ToLower(),
                Data = new Data()
                {
                    Com = new Com
                    {
                        Valnenex = new Valnenex
                        {
                            Mtr = GetMtrSchema(mtrSettingsRead),
                        },
                    }
                }
            };
            return zooEntityUpdateData;
        }

        private static string[] GetStartEndTimeConstraints()
        {
            List<string> options = new List<string>();
            for (int i = 0; i < 24; i++)
            {
                // Single-digit hours are zero-padded: i = 7 gives "07:00:00", and i = 13 gives
                // "13:00:00".
                options.Add(i < 10 ? $"0{i}:00:00" : $"{i}:00:00");
            }

            return options.ToArray();
        }
        /// <summary>
        /// An empty settings list always gives false. The root Valnenex type gives true for any
        /// non-empty list, so the root is always walked. Any other type gives true only if at least
        /// one setting name appears among its precomputed names in AvailableSettings.
        /// </summary>
        private static bool SchemaHasSettings<T>(DeviceSettingsRead settingList)
        {
            if (!settingList.Settings.Any())
            {
                return false;
            }

            if (typeof(T) == typeof(Valnenex))
            {
                return true;
            }

            if (AvailableSettings.TryGetValue(typeof(T), out IEnumerable<string> schemaSettings) && settingList.Settings.Any(s => schemaSettings.Contains(s.Name)))
            {
                return true;
            }

            return false;
        }
        /// <summary>
        /// Recursively collects setting names. Only properties whose type shares the schema's
        /// namespace are visited. A property type with more than one public property is treated as
        /// a nested schema and walked. A type with one or zero public properties is a leaf, and it
        /// contributes its SettingNameAttribute name if that name is not blank. Leaves without a
        /// name add nothing.
        /// </summary>
        private static IEnumerable<string> SettingsFromProperties(PropertyInfo[] properties, string targetNamespace)
        {
            List<string> settings = new();
            foreach(PropertyInfo propertyInfo in properties.Where(prop => prop.PropertyType.Namespace == targetNamespace))
            {
                string propertyName = propertyInfo.GetCustomAttributes(typeof(SettingNameAttribute), false).FirstOrDefault() is SettingNameAttribute nameAttribute ? nameAttribute.Name : string.Empty;
                if (propertyInfo.PropertyType.GetProperties().Length > 1)
                {
                    settings.AddRange(SettingsFromProperties(propertyInfo.PropertyType.GetProperties(), targetNamespace));
                }
                else if (!string.IsNullOrWhiteSpace(propertyName))
                {
                    settings.Add(propertyName);
                }
            }
            return settings;
        }

        private static IEnumerable<string> SupportedSchemaSettings<T>()
        {
            // The schema's own namespace is the filter, so property types outside it are never
            // counted as settings.
            return SettingsFromProperties(typeof(T).GetProperties(), typeof(T).Namespace);
        }

        /// <summary>
        /// Looks only at the runtime type's public properties whose type lives in
        /// BaseStringProperty's namespace; one non-null value is enough. A placeholder from
        /// NullPropertyValue is a non-null object, so a schema filled with placeholders counts as
        /// not empty.
        /// </summary>
        private static bool SchemaNotEmptyOrNull<T>(T schema)
        {
            if (schema != null)
            {
                return schema.GetType().GetProperties().Where(prop => prop.PropertyType.Namespace == typeof(BaseStringProperty).Namespace).Select(prop => prop.GetValue(schema)).Any(value => value != null);
            }

            return false;
        }
        private static T ValidateSchema<T>(T schema) where T : class, new()
        {
            // Returns null for a schema that SchemaNotEmptyOrNull finds empty, so empty branches
            // disappear from the message.
            return SchemaNotEmptyOrNull(schema) ? schema : null;
        }
        /// <summary>
        /// Returns null for an empty settings list. The product ID is normalised and parsed as hex:
        /// "0x1A2B-unencrypted" becomes "1A2B-unencrypted", then "1A2B", which parses to 6699. A
        /// null product ID throws inside the try, so it is logged and the method returns null.
        /// </summary>
        private DeviceSchema GetDeviceProperties(DeviceSettingsRead settingList, string lensProductId, bool allowPidOnly)
        {
            if (!settingList.Settings.Any())
            {
                return null;
            }

            try
            {
                if (lensProductId.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                {
                    lensProductId = lensProductId[2..];
                }

                // Remove the '-unencrypted' suffix if it exists, as some lens productModels have this suffix - B19594
                if (lensProductId.EndsWith("-unencrypted", StringComparison.OrdinalIgnoreCase))
                {
                    lensProductId = lensProductId[..^"-unencrypted".Length];
                }

                // On failure pid becomes -1, which the pid > 0 check below keeps out of the
                // schema. Hex text above 7FFFFFFF parses to a negative int and is also left out.
                if (!int.TryParse(lensProductId, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int pid))
                {
                    logger.LogWarning("Inconvertible PID {LensProductId}, will not set device property com.valnenex.device.pid in Zoo Entity", lensProductId);
                    pid = -1;
                }


                bool softwareVersionDataAvailable = false;
                DeviceSchema deviceSchemaData = new();
                // The version comes through GetValueBasedOnType, so it is translated, or
                // lowercased when the table has no entry for this setting. A missing setting
                // yields null, which counts as no version.
                string deviceInfoSwVersion = GetValueBasedOnType<string>(settingList.Settings.FirstOrDefault(s => s.Name == "Device Info Version SW"))?.ToString();
                softwareVersionDataAvailable = !string.IsNullOrWhiteSpace(deviceInfoSwVersion);

                if (softwareVersionDataAvailable)
                {
                    deviceSchemaData.SoftwareVersion = new BaseStringProperty
                    {
                        Data = new PropertyData<string>
                        {
                            Value = deviceInfoSwVersion,
                            Mutable = false,
                            Readable = true
                        }
                    };
                }

                if (!string.IsNullOrWhiteSpace(settingList.SerialNumber))
                {
                    // The serial number is stored lowercased.
                    deviceSchemaData.SerialNumber = new BaseStringProperty
                    {
                        Data = new PropertyData<string>
                        {
                            Value = settingList.SerialNumber.ToLower(),
                            Mutable = false,
                            Readable = true
                        }
                    };
                }

                // Zero is treated like an unparsable PID and leaves Pid unset.
                if (pid > 0)
                {
                    deviceSchemaData.Pid = new BaseIntProperty
                    {
                        Data = new PropertyData<int?>
                        {
                            Value = pid,
                            Readable = true,
                            Mutable = false,
                        }
                    };
                }
                // either should be there for the device schema to be created
                return softwareVersionDataAvailable || allowPidOnly ? deviceSchemaData : null;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error in Zoo Entity Device properties");
                return null;
            }
        }

        /// <summary>
        /// Takes the first setting whose name matches exactly. It returns null when there is no
        /// such setting, or when its data or value is null, for example after a failed conversion.
        /// Otherwise it builds a fresh T and sets that type's property named Data by reflection. A
        /// T without such a property comes back with no data.
        /// </summary>
        private T GetProperty<T, R>(IImmutableList<Setting> settingList, string propertyName) where T : class, new()
        {
            Setting setting = settingList?.FirstOrDefault(prop => prop.Name == propertyName);
            if (setting == null)
            {
                return null;
            }
            PropertyData<R> settingPropertyData = GetPropertyData<R>(setting);
            if (settingPropertyData == null || settingPropertyData.Value == null)
            {
                return null;
            }
            T property = new();
            PropertyInfo dataProperty = typeof(T).GetProperty(nameof(Data));
            if (dataProperty != null)
            {
                dataProperty.SetValue(property, new PropertyData<R>
                {
                    Value = settingPropertyData.Value,
                    Constraints = settingPropertyData.Constraints,
                    Mutable = settingPropertyData.Mutable,
                    Readable = settingPropertyData.Readable
                });
            }
            return property;
        }

        /// <summary>
        /// Unlike GetProperty, this returns a property whenever the setting exists; the value is
        /// the setting's AutoMode, and the options are always "true" and "false". Mutable is the
        /// inverse of Meta.ReadOnly.
        /// </summary>
        private static LinkedAutoModeProperty GetLinkedAutoModeProperty(IImmutableList<Setting> settingList, string propertyName)
        {
            Setting setting = settingList?.FirstOrDefault(prop => prop.Name == propertyName);
            if (setting == null)
            {
                return null;
            }
            return new LinkedAutoModeProperty
            {
                Data = new PropertyData<bool?>
                {
                    Mutable = !setting.Meta.ReadOnly,
                    Readable = true,
                    Constraints = new ConstraintsData
                    {
                        Options = new string[] { "true", "false" }
                    },
                    Value = setting.AutoMode
                }
            };
        }

        /// <summary>
        /// Placeholder used when null values are requested: the value is null, and the property is
        /// neither mutable nor readable. Any type outside the five wrapper types, including nested
        /// schemas, gets null.
        /// </summary>
        private static object NullPropertyValue(PropertyInfo property)
        {
            return property.PropertyType switch
            {
                Type baseStringProperty when baseStringProperty == typeof(BaseStringProperty) => new BaseStringProperty
                {
                    Data = new PropertyData<string>
                    {
                        Value = null,
                        Mutable = false,
                        Readable = false
                    }
                },
                Type baseBoolProperty when baseBoolProperty == typeof(BaseBoolProperty) => new BaseBoolProperty
                {
                    Data = new PropertyData<bool?>
                    {
                        Value = null,
                        Mutable = false,
                        Readable = false
                    }
                },
                Type baseIntProperty when baseIntProperty == typeof(BaseIntProperty) => new BaseIntProperty {
                    Data = new PropertyData<int?>
                    {
                        Value = null,
                        Mutable = false,
                        Readable = false
                    }
                },
                Type linkedAutoModeProperty when linkedAutoModeProperty == typeof(LinkedAutoModeProperty) => new LinkedAutoModeProperty
                {
                    Data = new PropertyData<bool?>
                    {
                        Value = null,
                        Mutable = false,
                        Readable = false
                    }
                },
                Type baseDataProperty when baseDataProperty == typeof(BaseDataProperty) => new BaseDataProperty
                {
                    Data = new PropertyData
                    {
                        Value = null,
                        Mutable = false,
                        Readable = false
                    }
                },
                _ => null,
            };
        }

        private object GetPropertyValueFromSettingsList(IImmutableList<Setting> settingList, PropertyInfo property, string propertyName)
        {
            // Chooses the conversion by the property's wrapper type. Any other type yields null,
            // which the callers replace with their fallback.
            return property.PropertyType switch
            {
                Type baseStringProperty when baseStringProperty == typeof(BaseStringProperty) => this.GetProperty<BaseStringProperty, string>(settingList, propertyName),
                Type baseBoolProperty when baseBoolProperty == typeof(BaseBoolProperty) => this.GetProperty<BaseBoolProperty, bool?>(settingList, propertyName),
                Type baseIntProperty when baseIntProperty == typeof(BaseIntProperty) => this.GetProperty<BaseIntProperty, int?>(settingList, propertyName),
                Type linkedAutoModeProperty when linkedAutoModeProperty == typeof(LinkedAutoModeProperty) => GetLinkedAutoModeProperty(settingList, propertyName),
                _ => null,
            };
        }
        /// <summary>
        /// Returns null when the setting or its metadata is missing. Readable is always true,
        /// Mutable mirrors the inverse of Meta.ReadOnly, and constraints and value come from the
        /// two helpers below. A failure while building is logged and gives null.
        /// </summary>
        private PropertyData<T> GetPropertyData<T>(Setting setting)
        {
            if (setting == null || setting.Meta == null)
            {
                return null;
            }
            try
            {
                return new PropertyData<T>
                {
                    Mutable = !setting.Meta.ReadOnly,
                    Readable = true,
                    Constraints = GetOptionsFromMetaData(setting),
                    Value = GetValueBasedOnType<T>(setting)
                };
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error while fetching setting value for {Name}", setting.Name);
                return null;
            }
        }

        /// <summary>
        /// Integer settings give their options as [min, max, step] in that order. Other types give
        /// their PossibleValues. Null or empty entries are then removed, so positions are not kept:
        /// Min 0, Max 100, Step null gives ["0","100"]. A list that is empty after removal yields
        /// no constraints at all.
        /// </summary>
        private ConstraintsData GetOptionsFromMetaData(Setting setting)
        {
            if (setting?.Meta == null)
            {
                return null;

            }

            List<string> options = new List<string>();

            if (setting.Meta.Type == "int")
            {
                options.Add(setting.Meta.MinRange?.ToString());
                options.Add(setting.Meta.MaxRange?.ToString());
                options.Add(setting.Meta.RangeStep?.ToString());
            }
            else
            {
                options.AddRange(setting.Meta.PossibleValues?.Select(value => value) ?? Enumerable.Empty<string>());
            }

            options.RemoveAll(string.IsNullOrEmpty);

            if (!options.Any())
            {
                return null;
            }

            List<string> locOptions = new List<string>();

            // When the table has an entry for this setting, each option is replaced by the key
            // whose value matches it case-insensitively, and unmatched options are dropped. If
            // none match, the original options are kept unchanged, not lowercased. Without an
            // entry, the options are simply lowercased.
            if (DeviceSettingsList != null && DeviceSettingsList.ContainsKey(setting.Name))
            {
                ConcurrentDictionary<string, string> translations = DeviceSettingsList[setting.Name];

                if (translations != null)
                {
                    foreach (string option in options)
                    {
                        KeyValuePair<string, string> translation = translations.FirstOrDefault(value => value.Value.ToLower() == option?.ToLower());
                        if (!string.IsNullOrEmpty(translation.Key))
                        {
                            locOptions.Add(translation.Key);
                        }
                    }
                }
            }
            else
            {
                options = options.Select(value => value?.ToLower()).ToList();
            }

            if (locOptions.Any())
            {
                options = locOptions;
            }

            return new ConstraintsData
            {
                Options = options.ToArray()
            };
        }
        /// <summary>
        /// Returns default when the setting or its metadata is missing. Otherwise the value is read
        /// from the field named by Meta.Type, then rewritten exactly as the options are, and
        /// finally converted to T or to T's underlying type. For example, an "int" setting with
        /// ValueInt 5 and no table entry gives "5", which converts to 5.
        /// </summary>
        private T GetValueBasedOnType<T>(Setting setting)
        {
            if (setting?.Meta == null)
            {
                return default;
            }

            try
            {
                object value = setting.Meta.Type switch
                {
                    "string" => setting.ValueString,
                    "bool" => setting.ValueBool?.ToString(),
                    "int" => setting.ValueInt?.ToString(),
                    "enum" => setting.ValueEnum?.ToString(),
                    "unknown" => string.Empty,
                    _ => setting?.Value,
                };

                // The translation key replaces the value only on a match. With an entry but no
                // match, the value keeps its original case.
                if (setting != null && DeviceSettingsList != null && DeviceSettingsList.ContainsKey(setting.Name))
                {
                    ConcurrentDictionary<string, string> translations = DeviceSettingsList[setting.Name];

                    if (translations != null)
                    {
                        KeyValuePair<string, string> translation = translations.FirstOrDefault(trans => trans.Value.ToLower() == value?.ToString()?.ToLower());

                        if (!string.IsNullOrEmpty(translation.Key))
                        {
                            value = translation.Key;
                        }
                    }
                }
                else
                {
                    value = value?.ToString()?.ToLower();
                }

                // For a null value and a value type T, ChangeType throws. The catch then returns
                // default, so the property is treated as having no value. A translation key that
                // cannot convert to T ends the same way.
                Type convertTo = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
                return (T)Convert.ChangeType(value, convertTo);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error while fetching setting value for {Name}", setting.Name);
                return default;
            }
        }

        /// <summary>
        /// A setting is split only when it has at least one compound value and its metadata lists
        /// exactly as many compound entries. Each sub-value is paired with the metadata at its own
        /// position. Sub-values whose metadata or generic Value is null are skipped, even if a
        /// typed field is set. Every other setting is passed through unchanged, in its original
        /// order.
        /// </summary>
        private IImmutableList<Setting> ExpandCompoundSettings(DeviceSettingsRead settingList)
        {
            IImmutableList<Setting> result = ImmutableList<Setting>.Empty;
            foreach (Setting setting in settingList.Settings) {
                if (setting.ValueCompound != null && setting.ValueCompound.Count > 0 && setting.Meta.Compound != null &&
                    setting.Meta.Compound.Length == setting.ValueCompound.Count) {
                    // Iterate through subsetting types of compound setting
                    foreach (BusListSettingsValueCompound compoundSettingType in setting.ValueCompound) {
                        // The metadata is chosen by the sub-value's position in ValueCompound,
                        // found through IndexOf.
                        BusListSettingsMetadataCompound compoundMeta = setting.Meta.Compound[setting.ValueCompound.IndexOf(compoundSettingType)];
                        if (compoundMeta == null || compoundSettingType.Value == null) {
                            continue;
                        }
                        result = result.Add(SettingFromBusListSettingCompound(compoundSettingType, compoundMeta));
                    }
                } else {
                    result = result.Add(setting);
                }
            }
            
            return result;
        }

        private Setting SettingFromBusListSettingCompound(BusListSettingsValueCompound compoundSetting, BusListSettingsMetadataCompound compoundMeta)
        {
            // The sub-setting takes its name and values from the compound value and its metadata
            // from the matching compound metadata, so it can be matched by name like any top-level
            // setting.
            return new Setting
            {
                Meta = SettingsMetadataFromCompound(compoundMeta),
                Value = compoundSetting.Value,
                ValueInt = compoundSetting.ValueInt,
                ValueString = compoundSetting.ValueString,
                ValueBool = compoundSetting.ValueBool,
                ValueEnum = compoundSetting.ValueEnum,
                Name = compoundSetting.Name,
            };
        }

        private BusListSettingsMetadata SettingsMetadataFromCompound(BusListSettingsMetadataCompound compoundMeta)
        {
            // Only the fields shown are carried over; IsAutoSupported is always false for
            // sub-settings.
            return new BusListSettingsMetadata
            {
                DefaultValue = compoundMeta.DefaultValue,
                DefaultIntValue = compoundMeta.DefaultIntValue,
                DefaultStringValue = compoundMeta.DefaultStringValue,
                DefaultBoolValue = compoundMeta.DefaultBoolValue,
                DefaultEnumValue = compoundMeta.DefaultEnumValue,
                DefaultStructArrayValue = compoundMeta.DefaultStructArrayValue,
                PossibleValues = compoundMeta.PossibleValues,
                MinRange = compoundMeta.MinRange,
                MaxRange = compoundMeta.MaxRange,
                RangeStep = compoundMeta.RangeStep,
                // Should always be the property type of the current subsetting
                Type = compoundMeta.Type,
                IsAutoSupported = false,
                // Should default to true if no ability to extract IsReadable and IsWritable data is available
                Visible = compoundMeta.IsReadable ?? true,
                Enabled = compoundMeta.IsWritable ?? true,
            };

        }

        /// <summary>
        /// Each policy part is looked up by name and is null when the cache lacks its value. If all
        /// three are null, the whole schema is null.
        /// </summary>
        private SoftwareUpdateSchema GetApplicationSoftwareUpdateProperties(ApplicationSettingsUpdated cachedApplicationSettings)
        {
            SoftwareUpdateSchema updateSchema = new SoftwareUpdateSchema
            {
                Policy = new Policy
                {
                    Auto = (Auto)GetApplicationSettingsData(nameof(Auto), cachedApplicationSettings),
                    AllowUpdatePostponeTimes = (BaseIntProperty)GetApplicationSettingsData(nameof(Policy.AllowUpdatePostponeTimes), cachedApplicationSettings),
                    DisableSoftwareUpdate = (BaseBoolProperty)GetApplicationSettingsData(nameof(ApplicationSettingsUpdated.DisableSoftwareUpdate), cachedApplicationSettings),
                },
            };

            if (updateSchema.Policy.Auto is not null || updateSchema.Policy.AllowUpdatePostponeTimes is not null || updateSchema.Policy.DisableSoftwareUpdate is not null)
            {
                return updateSchema;
            }

            // No properties to udpate in the Software Update Schema, don't send it to the cloud
            return null;
        }

        /// <summary>
        /// Returns null for an empty list. Otherwise every property of T that has a
        /// SettingNameAttribute is set from the matching setting, or to null when there is no
        /// match. Properties without the attribute keep their defaults.
        /// </summary>
        private T GetMtrSchemaMember<T>(MtrSettingsRead mtrSettingsRead) where T : class, new()
        {
            if (!mtrSettingsRead.Settings.Any()) {
                return default(T);
            }
            
            T properties = new();
            
            foreach (var propertyInfo in typeof(T).GetProperties()) {
                if (propertyInfo.GetCustomAttributes(typeof(SettingNameAttribute), false).FirstOrDefault() is SettingNameAttribute nameAttribute)
                {
                    propertyInfo.SetValue(properties, GetPropertyValueFromSettingsList(mtrSettingsRead.Settings, propertyInfo, nameAttribute.Name));
                }
            }

            return properties;
        }
        
        /// <summary>
        /// Only the Hpcc branch is filled. Any reflection or conversion error is logged, and the
        /// method returns null for the whole MTR schema.
        /// </summary>
        private MtrSchema GetMtrSchema(MtrSettingsRead mtrSettingsRead)
        {
            if (!mtrSettingsRead.Settings.Any() ) {
                return null;
            }
            
            try {
                return new MtrSchema
                {
                    Hpcc = GetMtrSchemaMember<HpccSchema>(mtrSettingsRead),
                };
            } catch (Exception ex) {
                logger.LogError(ex, "Error while getting MTR settings for entity update");
                return null;
            }
            
        }

        private AudioSchema GetApplicationAudioProperties(ApplicationSettingsUpdated cachedApplicationSettings)
        {
            AudioSchema schema = new() {
                ReportAcousticEvents = (BaseBoolProperty)GetApplicationSettingsData(nameof(ApplicationSettingsUpdated.ReportAcousticEvents), cachedApplicationSettings),
            };

            // a null value is set for properties if the setting is missing on a device. If all properties are null, then set the entire Audio schema to null.
            if (schema.ReportAcousticEvents is null)
            {
                return null;
            }

            return schema;
        }

        /// <summary>
        /// Chooses the property by name. Each case builds a wrapper only when the cached value is
        /// present; otherwise it breaks out, and the method returns null.
        /// </summary>
        private object GetApplicationSettingsData(string propertyName, ApplicationSettingsUpdated cachedApplicationSettings)
        {
            this.keyDatabase.Read("DeviceId");
            switch (propertyName)
            {
                case nameof(ApplicationSettingsUpdated.ReportAcousticEvents):
                    if (cachedApplicationSettings.ReportAcousticEvents.HasValue)
                    {
                        return new BaseBoolProperty
                        {
                            Data = new PropertyData<bool?>
                            {
                                Value = cachedApplicationSettings.ReportAcousticEvents.Value,
                                Mutable = true,
                                Readable = true,
                                Constraints = new ConstraintsData
                                {
                                    Options = ReportBoolTypeEventsConstraintsOptions
                                },
                            },
                        };
                    }

                    break;
                case nameof(Auto):
                    // Only StartTime decides whether the Auto block is built. EndTime and
                    // CheckInterval are copied as they are, even when they are null.
                    if (!string.IsNullOrEmpty(cachedApplicationSettings.StartTime))
                    {
                        return new Auto
                        {
                            TimeFrame = new TimeFrame
                            {
                                StartTime = new BaseDataProperty
                                {
                                    Data = new PropertyData
                                    {
                                        Value = cachedApplicationSettings.StartTime,
                                        Mutable = true,
                                        Readable = true,
                                        Constraints = new()
                                        {
                                            Options = StartEndTimeConstraintOptions,
                                        },
                                    },
                                },
                                EndTime = new BaseDataProperty
                                {
                                    Data = new PropertyData
                                    {
                                        Value = cachedApplicationSettings.EndTime,
                                        Mutable = true,
                                        Readable = true,
                                        Constraints = new()
                                        {
                                            Options = StartEndTimeConstraintOptions,
                                        },
                                    },
                                },
                                CheckInterval = new BaseDataProperty
                                {
                                    Data = new PropertyData
                                    {
                                        Value = cachedApplicationSettings.CheckInterval,
                                        Mutable = true,
                                        Readable = true,
                                        Constraints = new()
                                        {
                                            Options = CheckIntervalConstraintsOptions,
                                        },
                                    },
                                },
                            }
                        };
                    }
                    break;
                case nameof(Policy.AllowUpdatePostponeTimes):
                    if (cachedApplicationSettings.PostponeUpdateTimes.HasValue)
                    {
                        return new BaseIntProperty
                        {
                            Data = new PropertyData<int?>
                            {
                                Value = cachedApplicationSettings.PostponeUpdateTimes.Value,
                                Mutable = true,
                                Readable = true,
                                Constraints = new ConstraintsData
                                {
                                    Options = AllowFirmwareUpdatePostponeTimesConstraintsOptions,
                                },
                            },
                        };
                    }

                    break;
                case nameof(ApplicationSettingsUpdated.DisableSoftwareUpdate):
                    if (cachedApplicationSettings.DisableSoftwareUpdate.HasValue)
                    {
                        return new BaseBoolProperty
                        {
                            Data = new PropertyData<bool?>
                            {
                                Value = cachedApplicationSettings.DisableSoftwareUpdate.Value,
                                Mutable = true,
                                Readable = true,
                                Constraints = new ConstraintsData
                                {
                                    Options = ReportBoolTypeEventsConstraintsOptions,
                                },
                            },
                        };
                    }

                    break;
            }

            logger.LogWarning("Application Setting {PropertyName} not recognized, returning null.", propertyName);
            return null;
        }

        /// <summary>
        /// int.Parse throws on a null or non-numeric AllowUpdatePostponeTimes, and the exception
        /// reaches the caller of ProcessDeviceSoftwareSettings. This path fills
        /// AllowFirmwareUpdatePostponeTimes, while the application path fills
        /// AllowUpdatePostponeTimes.
        /// </summary>
        private SoftwareUpdateSchema GetSoftwareProperties(DeviceSoftwareSettingsUpdated deviceSoftwareSettings)
        {
            SoftwareUpdateSchema updateSchema = new SoftwareUpdateSchema
            {
                Policy = new Policy
                {
                    AllowFirmwareUpdatePostponeTimes = new BaseIntProperty {
                        Data = new PropertyData<int?>
                        {
                            Value = int.Parse(deviceSoftwareSettings.AllowUpdatePostponeTimes),
                            Mutable = true,
                            Readable = true,
                            Constraints = new ConstraintsData
                            {
                                Options = AllowFirmwareUpdatePostponeTimesConstraintsOptions
                            },
                        },
                    },
                },
            };

            return updateSchema;
        }
        /// <summary>
        /// The fallback is a placeholder when null values are requested, and null otherwise. A
        /// property without a SettingNameAttribute always gets the fallback, and a named property
        /// gets it when no matching setting yields a value.
        /// </summary>
        private object GetPropertyValue(PropertyInfo property, DeviceSettingsRead settingList, bool includeNullValues)
        {
            object value = includeNullValues ? NullPropertyValue(property) : null;

            if (property.GetCustomAttributes(typeof(SettingNameAttribute), false).FirstOrDefault() is SettingNameAttribute attribute)
            {
                return GetPropertyValueFromSettingsList(settingList.Settings, property, attribute.Name) ?? value;
            }

            return value;
        }

        /// <summary>
        /// Returns null without walking when no setting belongs to T, unless null values are
        /// requested. Otherwise every public property is set: nested schema types, recognised by
        /// type name, are built recursively and pruned by ValidateSchema, and every other property
        /// goes through GetPropertyValue. Any exception is logged, and the whole schema becomes
        /// null.
        /// </summary>
        private T GetSchemaProperties<T>(DeviceSettingsRead settingList, bool includeNullValues) where T : class, new()
        {
            if (!SchemaHasSettings<T>(settingList) && !includeNullValues)
            {
                return null;
            }
            try
            {
                T schemaProperties = new();
                foreach (PropertyInfo propInfo in typeof(T).GetProperties())
                {
                    object propertyValue = propInfo.PropertyType.Name switch
                    {
                        nameof(GeneralSchema) => ValidateSchema(GetSchemaProperties<GeneralSchema>(settingList, includeNullValues)),
                        nameof(VideoSchema) => ValidateSchema(GetSchemaProperties<VideoSchema>(settingList, includeNullValues)),
                        nameof(AudioSchema) => ValidateSchema(GetSchemaProperties<AudioSchema>(settingList, includeNullValues)),
                        nameof(CustomSchema) => ValidateSchema(GetSchemaProperties<CustomSchema>(settingList, includeNullValues)),
                        nameof(CallControlSchema) => ValidateSchema(GetSchemaProperties<CallControlSchema>(settingList, includeNullValues)),
                        nameof(WirelessSchema) => ValidateSchema(GetSchemaProperties<WirelessSchema>(settingList, includeNullValues)),
                        nameof(ValnenexPerimeter) => ValidateSchema(GetSchemaProperties<ValnenexPerimeter>(settingList, includeNullValues)),
                        nameof(ManagementSchema) => ValidateSchema(GetSchemaProperties<ManagementSchema>(settingList, includeNullValues)),
                        nameof(DisplaySchema) => ValidateSchema(GetSchemaProperties<DisplaySchema>(settingList, includeNullValues)),
                        _ => GetPropertyValue(propInfo, settingList, includeNullValues)
                    };

                    // With null values requested, a missing leaf gets a placeholder, but a pruned
                    // nested schema stays null because NullPropertyValue has no placeholder for
                    // schema types. Nested schemas filled only with placeholders count as
                    // non-empty in ValidateSchema, so they are kept.
                    propertyValue ??= includeNullValues ? NullPropertyValue(propInfo) : null;
                    propInfo.SetValue(schemaProperties, propertyValue);
                }
                return schemaProperties;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error while getting schema properties for type {Type}", typeof(T).Name);
                return null;
            }
        }
    }
}
