using System;
using System.Linq;

namespace LanmeLia.Helpers
{
    /// <summary>
    /// Maps a firmware version to the model name that DeviceUIConfig.json is keyed by.
    /// </summary>
    public static class DeviceModelDetector
    {
        /// <summary>
        /// Version prefixes as SerialPortHelper names them. Longer prefixes are tried first, so a
        /// more specific model wins over one whose prefix it starts with.
        /// </summary>
        private static readonly (string Prefix, string Model)[] VersionPrefixes = new[]
        {
            ("GS915_", "GS915"), ("GS9X5_", "GS9X5"), ("GS935_", "GS935"), ("GS900_", "GS900"),
            ("GS900LA_", "GS900LA"), ("GS900EC_", "GS900EC"), ("GS950EC_", "GS950EC"),
            ("HE114ULC", "HE114ULC"), ("S20_4G_", "S20_4G"), ("FM6300", "FM6300")
        }.OrderByDescending(p => p.Item1.Length).ToArray();

        /// <summary>
        /// A leading "VERSION:" label is skipped; a version that matches no prefix gives "Unknown".
        /// </summary>
        public static string DetectDeviceModel(string? version)
        {
            string v = (version ?? string.Empty).Trim();
            if (v.StartsWith("VERSION:", StringComparison.OrdinalIgnoreCase))
            {
                v = v.Substring("VERSION:".Length).Trim();
            }

            foreach (var (prefix, model) in VersionPrefixes)
            {
                if (v.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    return model;
                }
            }

            return "Unknown";
        }

        public static string DetectDeviceModelFromVersion(string? version) => DetectDeviceModel(version);
    }
}
