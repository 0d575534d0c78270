using System.Collections.Generic;

namespace LanmeLia.Models
{
    /// <summary>
    /// Configuration for a specific firmware version's commands
    /// </summary>
    public class DeviceVersionConfig
    {
        /// <summary>
        /// Firmware version identifier (e.g., "1.2.4", "1.3.0")
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// Optional firmware family identifier.
        /// </summary>
        public string FirmwareFamily { get; set; }

        /// <summary>
        /// List of commands supported by this version
        /// </summary>
        public List<CommandConfig> Commands { get; set; } = new List<CommandConfig>();

        /// <summary>
        /// Command aliases for mapping different command names across versions
        /// Key: standard command name, Value: version-specific command name
        /// </summary>
        public Dictionary<string, string> CommandAliases { get; set; } = new Dictionary<string, string>();
    }

    /// <summary>
    /// Configuration for a single command with all its properties
    /// </summary>
    public class CommandConfig
    {
        /// <summary>
        /// Command name
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Human-readable description
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Command type: "QUERY" or "CONFIG"
        /// </summary>
        public string CommandType { get; set; }

        /// <summary>
        /// Command format template (e.g., "TIMER,{0},{1}#")
        /// </summary>
        public string CommandFormat { get; set; }

        /// <summary>
        /// Expected response pattern for validation
        /// </summary>
        public string ExpectedResponsePattern { get; set; }

        /// <summary>
        /// Parameters for this command
        /// </summary>
        public List<CommandParameter> Parameters { get; set; } = new List<CommandParameter>();

        /// <summary>
        /// Timeout in milliseconds for command execution
        /// </summary>
        public int TimeoutMs { get; set; } = 1000;

        /// <summary>
        /// Delay after command execution before next command
        /// </summary>
        public int DelayAfterMs { get; set; } = 150;
    }

    /// <summary>
    /// Parameter definition for commands
    /// </summary>
    public class CommandParameter
    {
        /// <summary>
        /// Parameter name
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Parameter type: "int", "string", "enum"
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// Default value for the parameter
        /// </summary>
        public object DefaultValue { get; set; }

        /// <summary>
        /// Validation regex pattern
        /// </summary>
        public string ValidationRegex { get; set; }
    }
}
