/*
 * Immutable record describing one plugin instance: its identity (Guid, PluginId, Name), whether it
 * is enabled, and whether its softphone process is running and connected.
 */
using System;

namespace CallControl.Softphones
{
    public record PluginState // Carries information about the Plugin instance-specific state.
    {
        private readonly Guid _guid;
        private readonly int _pluginId;
        private readonly string _name;
        private readonly bool _isEnabled;
        private readonly bool _isSoftphoneProcessRunning;
        private readonly bool _isConnectedToSoftphoneProcess;

        public Guid Guid { get => _guid; init => _guid = value; }
        public int PluginId { get => _pluginId; init => _pluginId = value; }
        public string Name { get => _name; init => _name = value; }
        public bool IsEnabled { get => _isEnabled; init => _isEnabled = value; }
        public bool IsSoftphoneProcessRunning { get => _isSoftphoneProcessRunning; init => _isSoftphoneProcessRunning = value; }
        public bool IsConnectedToSoftphoneProcess { get => _isConnectedToSoftphoneProcess; init => _isConnectedToSoftphoneProcess = value; }

        /// <summary>
        /// Sets the defaults: an empty Guid, an empty name and all flags false; PluginId keeps the
        /// int default of 0. Values passed through an object initializer replace these, because
        /// init setters run after the constructor.
        /// </summary>
        public PluginState() : base()
        {
            _guid = Guid.Empty;
            _name = string.Empty;
            _isEnabled = false;
            _isSoftphoneProcessRunning = false;
            _isConnectedToSoftphoneProcess = false;
        }
    }
}
