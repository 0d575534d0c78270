/*
 * Reads JSON command definitions, keyed by device type, from a Config/Commands folder under the
 * application base directory and answers lookups against them. The constructor creates the folder
 * if needed and calls LoadAllConfigurations, so the dictionary is filled before any lookup.
 * GetCommand and GetAllCommands go through GetVersionConfig, which goes through GetConfiguration.
 * GetCommandString then fills a command's placeholders. Instance shares one lazily built object,
 * but the constructor is public, so each extra instance reads the folder again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LanmeLia.Models;
using Newtonsoft.Json;

namespace LanmeLia.Services
{
    /// <summary>
    /// Loads per-device command definitions from JSON files and resolves commands by device type and version
    /// </summary>
    public class CommandConfigurationService
    {
        private static CommandConfigurationService _instance;
        private readonly string _configDirectory;
        /// <summary>
        /// Keyed by DeviceType with the default ordinal, case-sensitive comparer, so lookups must
        /// match the JSON's casing exactly.
        /// </summary>
        private Dictionary<string, CommandConfiguration> _configs = new Dictionary<string, CommandConfiguration>();

        public static CommandConfigurationService Instance
        {
            get
            {
                return _instance ?? (_instance = new CommandConfigurationService());
            }
        }

        public CommandConfigurationService()
        {
            _configDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config", "Commands");
            if (!Directory.Exists(_configDirectory))
            {
                Directory.CreateDirectory(_configDirectory);
            }
            LoadAllConfigurations();
        }

        /// <summary>
        /// Reloads every command configuration file found in the configuration directory
        /// </summary>
        public void LoadAllConfigurations()
        {
            // Clearing first drops device types whose files have been removed since the last load.
            _configs.Clear();
            // Subfolders are searched too, so definitions can be grouped in nested directories.
            foreach (string file in Directory.GetFiles(_configDirectory, "*.json", SearchOption.AllDirectories))
            {
                try
                {
                    // An empty file deserializes to null, and the exception from reading
                    // DeviceType on it is swallowed by the catch below, like any parse error.
                    var config = JsonConvert.DeserializeObject<CommandConfiguration>(File.ReadAllText(file));
                    if (!string.IsNullOrEmpty(config.DeviceType))
                    {
                        // When two files declare the same DeviceType, the one enumerated last
                        // replaces the earlier one.
                        _configs[config.DeviceType] = config;
                    }
                }
                catch (Exception)
                {
                    // Skip files that cannot be parsed
                }
            }
        }

        public CommandConfiguration GetConfiguration(string deviceType)
        {
            // A missing key leaves config null, which callers treat as an unknown device.
            _configs.TryGetValue(deviceType, out var config);
            return config;
        }

        /// <summary>
        /// Finds the version configuration by exact match, then by prefix, then falls back to the first one
        /// </summary>
        public DeviceVersionConfig GetVersionConfig(string deviceType, string version)
        {
            var config = GetConfiguration(deviceType);
            if (config == null)
            {
                return null;
            }

            var versionConfig = config.Versions.FirstOrDefault(v => v.Version.Equals(version, StringComparison.OrdinalIgnoreCase));
            if (versionConfig == null)
            {
                // The prefix match tests whether the requested version starts with a configured
                // one. Given "V1" and "V1.2" listed in that order, a request for "V1.2.3" matches
                // "V1", the first in list order.
                versionConfig = config.Versions.FirstOrDefault(v => version.StartsWith(v.Version, StringComparison.OrdinalIgnoreCase));
            }
            if (versionConfig == null && config.Versions.Any())
            {
                // Any unmatched version falls back to the first entry, so the result is null only
                // when the device is unknown or lists no versions.
                versionConfig = config.Versions.First();
            }
            return versionConfig;
        }

        public CommandConfig GetCommand(string deviceType, string version, string commandName)
        {
            var versionConfig = GetVersionConfig(deviceType, version);
            if (versionConfig == null)
            {
                // Reached only when the device is unknown, which yields null, or has an empty
                // Versions list.
                return GetConfiguration(deviceType)?.FallbackCommands;
            }

            // Aliases are resolved one step and are not followed further.
            if (versionConfig.CommandAliases.ContainsKey(commandName))
            {
                commandName = versionConfig.CommandAliases[commandName];
            }

            // Returns null when no command has the resolved name.
            return versionConfig.Commands.FirstOrDefault(c => c.Name.Equals(commandName, StringComparison.OrdinalIgnoreCase));
        }

        public List<CommandConfig> GetAllCommands(string deviceType, string version)
        {
            var versionConfig = GetVersionConfig(deviceType, version);
            if (versionConfig != null)
            {
                // The cached list itself is returned, so callers that modify it change the loaded
                // configuration.
                return versionConfig.Commands;
            }

            // Given GetVersionConfig's fallbacks, this chain ends in a new empty list.
            return GetConfiguration(deviceType)?.Versions?.FirstOrDefault()?.Commands ?? new List<CommandConfig>();
        }

        /// <summary>
        /// Builds the command text by replacing {name} placeholders with the given parameter values
        /// </summary>
        public string GetCommandString(CommandConfig command, Dictionary<string, object> parameters = null)
        {
            if (command == null)
            {
                return null;
            }

            string result = command.CommandFormat;
            if (parameters != null)
            {
                foreach (var parameter in parameters)
                {
                    // Each key replaces every "{key}" occurrence. For format "SET {a},{b}" with
                    // a=5 and b=null, the result is "SET 5,", because a null value removes the
                    // placeholder. Placeholders without a matching key stay as they are.
                    result = result.Replace("{" + parameter.Key + "}", parameter.Value?.ToString());
                }
            }
            return result;
        }
    }
}
