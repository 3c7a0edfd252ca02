/*
 * Base class for handlers that take over one named setting from the plain device operations.
 * SettingsProvider routes gets, sets, list updates and change notifications for a name through the
 * matching handler. A null result from a get or set hook means "not handled", and the provider
 * then falls back to the device. The protected helpers let subclasses toggle the Enabled or
 * Visible flag of child settings from a parent's value. They read the children from the device
 * synchronously and raise SettingChanged for each child after a short delay.
 */
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.ValnenexDeviceApi;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace LensControlService.Devices
{
    internal abstract class SettingConfigBase : IDisposable
    {
        protected SettingConfigBase(string settingName)
        {
            SettingName = settingName;
        }

        /// <summary>
        /// Used as the dictionary key in SettingsProvider, where Dictionary.Add throws on a
        /// repeated name, so each handler's name must be unique.
        /// </summary>
        public string SettingName { get; init; }

        /// <summary>
        /// SettingsProvider subscribes its OnSettingChanged to this event when it registers the
        /// handler, so anything raised here is republished to the provider's listeners.
        /// </summary>
        public event Action<Setting> SettingChanged;

        public virtual bool? UseAsync
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// A null result makes SettingsProvider.GetSettingAsync ask the device operations instead.
        /// </summary>
        public virtual Task<Setting> GetAsync(string deviceId, IAttachedDevice device)
        {
            return Task.FromResult<Setting>(null);
        }

        /// <summary>
        /// Called by SettingsProvider.GetSettingsAsync for every handler after the device list is
        /// fetched; overrides can change existingSettings in place. The base does nothing.
        /// </summary>
        public virtual void UpdateSettingList(string deviceId, IAttachedDevice device, List<Setting> existingSettings, bool includesCurrentValues)
        {
        }

        /// <summary>
        /// Returning null means "not handled": the provider then tries Set and, if that also
        /// returns null, the device operations. Returning true or false claims the request.
        /// </summary>
        public virtual Task<bool?> SetAsync(DeviceSettingRequestData data, IAttachedDevice device, CancellationToken cancellationToken)
        {
            return Task.FromResult<bool?>(null);
        }

        public virtual bool? Set(DeviceSettingRequestData data, IAttachedDevice device)
        {
            return null;
        }

        /// <summary>
        /// The provider passes each incoming change for this name through here and publishes
        /// whatever is returned; the base returns the setting unchanged.
        /// </summary>
        public virtual Setting OnSettingChanged(Setting changedSetting, IAttachedDevice device)
        {
            return changedSetting;
        }

        /// <summary>
        /// The base only returns an already completed task, so no possible values are stored.
        /// </summary>
        public virtual Task SetPossibleValuesAsync(List<string> possibleVales, IAttachedDevice device, CancellationToken cancellationToken)
        {
            return Task.FromResult<Setting>(null);
        }

        protected void InvokeSettingChanged(Setting setting)
        {
            SettingChanged?.Invoke(setting);
        }

        /// <summary>
        /// Fire-and-forget: the caller returns at once, and after 50 ms the events are raised one
        /// by one on a continuation thread rather than on the caller's thread.
        /// </summary>
        protected void InvokeSettingsChanged(List<Setting> settings)
        {
            Task.Delay(50).ContinueWith(_ =>
            {
                settings.ForEach(s => InvokeSettingChanged(s));
            });
        }

        /// <summary>
        /// Child flags follow the parent's value parsed as a bool; see the worked example on
        /// ForEachChildSetting.
        /// </summary>
        public Setting ChangeChildSettingsEnablement(Setting parentSetting, IAttachedDevice device, List<string> childSettingsNames)
        {
            return ForEachChildSetting(parentSetting, device, childSettingsNames, SetSettingEnabled);
        }

        /// <summary>
        /// Here the predicate decides the flag, so the parent value need not be a bool.
        /// </summary>
        public Setting ChangeChildSettingsEnablement(Setting parentSetting, IAttachedDevice device, List<string> childSettingsNames, Func<Setting, bool> isChildSettingEnabledBasedOnParent)
        {
            return ForEachChildSetting(parentSetting, device, childSettingsNames, SetSettingEnabled, isChildSettingEnabledBasedOnParent);
        }

        public Setting ChangeChildSettingsVisibility(Setting parentSetting, IAttachedDevice device, List<string> childSettingsNames)
        {
            return ForEachChildSetting(parentSetting, device, childSettingsNames, SetSettingVisible);
        }

        public Setting ChangeChildSettingsVisibility(Setting parentSetting, IAttachedDevice device, List<string> childSettingsNames, Func<Setting, bool> isChildSettingVisibleBasedOnParent)
        {
            return ForEachChildSetting(parentSetting, device, childSettingsNames, SetSettingVisible, isChildSettingVisibleBasedOnParent);
        }

        protected static void SetSetting(IDeviceOperations deviceOperations, DeviceSettingRequestData data)
        {
            // Blocks until the device call finishes; Task.Wait wraps any failure in an
            // AggregateException.
            deviceOperations.SetSettingAsync(data, CancellationToken.None).Wait();
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        private void SetSettingEnabled(Setting setting, bool enabled)
        {
            setting.Meta.Enabled = enabled;
        }

        private void SetSettingVisible(Setting setting, bool visible)
        {
            setting.Meta.Visible = visible;
        }

        /// <summary>
        /// Example: a parent Value of "False" parses to false, so every readable child gets its
        /// flag set to false and is announced. A value of "1" does not parse, so nothing changes
        /// and no events are raised. The parent is always returned untouched, so an
        /// OnSettingChanged override can return this result directly.
        /// </summary>
        private Setting ForEachChildSetting(Setting parentSetting, IAttachedDevice device, List<string> childSettingsNames, Action<Setting, bool> assignAction)
        {
            if (parentSetting.Value == null)
            {
                return parentSetting;
            }

            if (!bool.TryParse(parentSetting.Value.ToString(), out bool enabled))
            {
                return parentSetting;
            }

            // Children are read fresh from the device; unsupported or empty ones are dropped, so
            // only readable children are changed.
            List<Setting> settings = ReadSettings(device, childSettingsNames);
            if (settings == null || settings.Count == 0)
            {
                return parentSetting;
            }

            settings.ForEach(childSetting =>
            {
                assignAction(childSetting, enabled);
            });

            InvokeSettingsChanged(settings);

            return parentSetting;
        }

        /// <summary>
        /// Same steps as the overload above, except that the predicate supplies the flag and any
        /// non-null parent value is accepted.
        /// </summary>
        private Setting ForEachChildSetting(Setting parentSetting, IAttachedDevice device, List<string> childSettingsNames, Action<Setting, bool> assignAction, Func<Setting, bool> isChildSettingEnabledBasedOnParent)
        {
            if (parentSetting.Value == null)
            {
                return parentSetting;
            }

            bool enabled = isChildSettingEnabledBasedOnParent(parentSetting);

            List<Setting> settings = ReadSettings(device, childSettingsNames);
            if (settings == null || settings.Count == 0)
            {
                return parentSetting;
            }

            settings.ForEach(childSetting =>
            {
                assignAction(childSetting, enabled);
            });

            InvokeSettingsChanged(settings);

            return parentSetting;
        }

        protected static List<Setting> ReadSettings(IAttachedDevice device, List<string> settingsNames)
        {
            // Starts every read at once; the lambda maps unsupported-setting failures to a blank
            // Setting instead of a failed task.
            Task<Setting>[] tasks = settingsNames.Select(
                async settingName =>
                {
                    try
                    {
                        return await device.GetSettingAsync(settingName, CancellationToken.None);
                    }
                    catch (Exception ex) when (ex is SettingNotSupportedException || ex.Message.Contains("One or more errors occurred. (Could not get setting, operation unsuccessful, Request Failed") || ex.InnerException is SettingNotSupportedException)
                    {
                        return new Setting();
                    }
                })
                .ToArray();

            try
            {
                // Blocking on Result throws an AggregateException if any read faulted; otherwise
                // settings whose Empty flag is set are filtered out.
                return Task.WhenAll(tasks)
                    .Result
                    .Where(setting => !setting.Empty)
                    .ToList();
            }
            catch (AggregateException)
            {
                // Keeps only the reads that ran to completion with a non-empty result, in the
                // order of settingsNames, so one failing read does not lose the others.
                List<Setting> todtatCompletedTaskResults = new List<Setting>();
                foreach (var task in tasks)
                {
                    if (task.Status == TaskStatus.RanToCompletion && !task.Result.Empty)
                    {
                        todtatCompletedTaskResults.Add(task.Result);
                    }
                }

                return todtatCompletedTaskResults;
            }
        }

        protected static Setting ReadSetting(IAttachedDevice device, string settingName)
        {
            try
            {
                // GetAwaiter().GetResult() rethrows the original exception rather than an
                // AggregateException, so the catch clauses below see the real type.
                return device.GetSettingAsync(settingName, CancellationToken.None).GetAwaiter().GetResult();
            }
            catch (SettingNotSupportedException)
            {
                // An unsupported setting comes back as a Setting carrying only its name, not as an
                // exception.
                return new Setting() { Name = settingName };
            }
            catch (Exception e) when (e.Message.Contains("One or more errors occurred. (Could not get setting, operation unsuccessful, Request Failed") || e.InnerException is SettingNotSupportedException)
            {
            }

            // Reached only after the message or inner-exception match above; any other exception
            // propagates to the caller.
            return new Setting() { Name = settingName };
        }

        /// <summary>
        /// Subclasses release their resources by overriding Dispose(bool); SettingsProvider calls
        /// this after detaching from SettingChanged.
        /// </summary>
        public virtual void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
