using System.Collections.Generic;

namespace LanmeLia.Models
{
    /// <summary>
    /// Root configuration for all commands organized by device type
    /// </summary>
    public class CommandConfiguration
    {
        /// <summary>
        /// Device type (e.g., "CV01")
        /// </summary>
        public string DeviceType { get; set; }

        /// <summary>
        /// Schema version used to interpret the configuration.
        /// </summary>
        public string SchemaVersion { get; set; } = "1.0";

        /// <summary>
        /// Command configurations for each firmware version
        /// </summary>
        public List<DeviceVersionConfig> Versions { get; set; } = new List<DeviceVersionConfig>();

        /// <summary>
        /// Optional fallback commands.
        /// </summary>
        public CommandConfig FallbackCommands { get; set; }
    }
}
