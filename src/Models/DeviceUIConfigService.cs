using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace LanmeLia.Models
{
    /// <summary>
    /// Per-model device UI configuration read from DeviceUIConfig.json:
    /// { "Model": { "Views": { "ViewName": { "Enabled", "GroupBoxes": { "Header": GroupBoxConfig },
    /// "Commands": { "Key": bool } } } } }.
    /// Rule: whatever the file leaves out is shown and enabled - a view, group box or command not
    /// listed, an Enabled or Visible not given, and a group box without MaxNumbers, lists or
    /// ShowAccFields puts no limit on its rows and options. So each model lists only what differs.
    /// With no file, an unreadable file or a model the file does not hold, there is no current
    /// device configuration (GetCurrentDeviceConfig returns null, and callers then build no
    /// commands) and every question is answered by the same rule.
    /// </summary>
    public static class DeviceUIConfigService
    {
        private static Dictionary<string, DeviceConfig> _devices = new Dictionary<string, DeviceConfig>();
        private static string? _currentModel;

        public static void LoadConfiguration(string path)
        {
            try
            {
                _devices = JsonConvert.DeserializeObject<Dictionary<string, DeviceConfig>>(File.ReadAllText(path))
                    ?? new Dictionary<string, DeviceConfig>();
            }
            catch (Exception)
            {
                // A missing or unparsable file leaves no model configured.
                _devices = new Dictionary<string, DeviceConfig>();
            }
        }

        /// <summary>
        /// Only the model name is kept, so a later LoadConfiguration applies to it too.
        /// </summary>
        public static void SetCurrentDevice(string model) => _currentModel = model;

        public static DeviceConfig? GetCurrentDeviceConfig() =>
            _currentModel != null && _devices.TryGetValue(_currentModel, out var config) ? config : null;

        public static bool IsViewVisible(string view) =>
            GetCurrentDeviceConfig()?.GetViewConfig(view)?.Enabled ?? true;

        /// <summary>
        /// A hidden view hides all its group boxes; a group box shows when it is both enabled and
        /// visible.
        /// </summary>
        public static bool IsGroupBoxVisible(string view, string groupBox)
        {
            var config = GetGroupBoxConfig(view, groupBox);
            return IsViewVisible(view) && (config == null || (config.Enabled && config.Visible));
        }

        public static bool IsCommandEnabled(string view, string command) =>
            GetCurrentDeviceConfig()?.GetViewConfig(view)?.IsCommandEnabled(command) ?? true;

        public static GroupBoxConfig? GetGroupBoxConfig(string view, string groupBox) =>
            GetCurrentDeviceConfig()?.GetViewConfig(view)?.GetGroupBoxConfig(groupBox);

        /// <summary>An empty list puts no limit on the options.</summary>
        public static List<string> GetSupportedSources(string view, string groupBox) =>
            GetGroupBoxConfig(view, groupBox)?.SupportedSources ?? new List<string>();

        public static List<string> GetSupportedProtocols(string view, string groupBox) =>
            GetGroupBoxConfig(view, groupBox)?.SupportedProtocols ?? new List<string>();

        public static bool ShouldShowAccFields(string view, string groupBox) =>
            GetGroupBoxConfig(view, groupBox)?.ShowAccFields != false;

        /// <summary>The number of enabled servers; 0 when the file lists none (no limit).</summary>
        public static int GetMaxServers(string view, string groupBox) =>
            GetGroupBoxConfig(view, groupBox)?.ServerCapabilities?.Count(s => s.Value.Enabled) ?? 0;

        /// <summary>MaxNumbers; 0 when the file gives none (no limit).</summary>
        public static int GetMaxAuthorizedNumbers(string view, string groupBox) =>
            GetGroupBoxConfig(view, groupBox)?.MaxNumbers ?? 0;
    }

    public class DeviceConfig
    {
        public Dictionary<string, ViewConfig> Views { get; set; } = new Dictionary<string, ViewConfig>();

        public ViewConfig? GetViewConfig(string view) =>
            Views.TryGetValue(view, out var config) ? config : null;
    }

    public class ViewConfig
    {
        public bool Enabled { get; set; } = true;
        public Dictionary<string, GroupBoxConfig> GroupBoxes { get; set; } = new Dictionary<string, GroupBoxConfig>();
        public Dictionary<string, bool> Commands { get; set; } = new Dictionary<string, bool>();

        public GroupBoxConfig? GetGroupBoxConfig(string groupBox) =>
            GroupBoxes.TryGetValue(groupBox, out var config) ? config : null;

        public bool IsCommandEnabled(string command) =>
            !Commands.TryGetValue(command, out var enabled) || enabled;
    }

    public class GroupBoxConfig
    {
        public bool Enabled { get; set; } = true;
        public bool Visible { get; set; } = true;
        /// <summary>How many numbered entries (center numbers, rows) the model has.</summary>
        public int? MaxNumbers { get; set; }
        public List<string>? SupportedSources { get; set; }
        public List<string>? SupportedProtocols { get; set; }
        public List<string>? SupportedModes { get; set; }
        /// <summary>Only false hides the ACC on/off fields.</summary>
        public bool? ShowAccFields { get; set; }
        /// <summary>
        /// Keyed by the server group box header ("Server 1", "Server 2"). A model that lists its
        /// servers lists every one it has, so GetMaxServers can count them.
        /// </summary>
        public Dictionary<string, ServerCapability>? ServerCapabilities { get; set; }
        public string? Reason { get; set; }
    }

    public class ServerCapability
    {
        public bool Enabled { get; set; } = true;
        /// <summary>The protocol button captions shown, for example "TCP".</summary>
        public List<string>? Protocols { get; set; }
    }
}
