/*
 * Describes the app's branding as read from a JSON file: a title, logo and icon paths, and one or
 * more named colour themes. Load deserializes the file with case-insensitive property names.
 * ResolvePath turns a relative asset path into one under a base directory. GetEffectiveTheme
 * merges the chosen named theme over the older flat colour properties of AppBranding, field by
 * field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace LanmeLia.Models
{
    /// <summary>
    /// A set of optional colour values; any field left null falls back during the merge in
    /// GetEffectiveTheme.
    /// </summary>
    public sealed class BrandingTheme
    {
        public string? WindowBackground { get; set; }
        public string? NavBackground { get; set; }
        public string? NavHover { get; set; }
        public string? NavSelected { get; set; }
        public string? NavText { get; set; }
        public string? NavIcon { get; set; }
        public string? PrimaryAccent { get; set; }
        public string? PrimaryAccentLight { get; set; }
        public string? TextDark { get; set; }
        public string? DeviceStatusBg { get; set; }
        public string? ContentHeaderText { get; set; }
        public string? DisabledBackground { get; set; }
        public string? DisabledForeground { get; set; }
        public string? ToggleOffBackground { get; set; }
        public string? ToggleOffBorder { get; set; }
    }

    public sealed class AppBranding
    {
        public string? AppTitle { get; set; }
        public string? LogoSvg { get; set; }
        public string? WindowIconIco { get; set; }

        /// <summary>
        /// Names the theme to pick from Themes; TryGetSelectedTheme decides what happens when the
        /// name is missing or unmatched.
        /// </summary>
        public string? ActiveTheme { get; set; }
        public Dictionary<string, BrandingTheme>? Themes { get; set; }

        // Backward-compatible flat theme support (used if Themes is not provided or ActiveTheme is missing).
        public string? WindowBackground { get; set; }
        public string? NavBackground { get; set; }
        public string? NavHover { get; set; }
        public string? NavSelected { get; set; }
        public string? NavText { get; set; }
        public string? NavIcon { get; set; }
        public string? PrimaryAccent { get; set; }
        public string? PrimaryAccentLight { get; set; }
        public string? TextDark { get; set; }
        public string? DeviceStatusBg { get; set; }
        public string? ContentHeaderText { get; set; }
        public string? DisabledBackground { get; set; }
        public string? DisabledForeground { get; set; }
        public string? ToggleOffBackground { get; set; }
        public string? ToggleOffBorder { get; set; }

        /// <summary>
        /// Each field takes the selected theme's value, otherwise the flat property of the same
        /// name. ContentHeaderText falls back further to the primary accent, again preferring the
        /// theme's. Every call returns a new object.
        /// </summary>
        public BrandingTheme GetEffectiveTheme()
        {
            var selected = TryGetSelectedTheme();

            return new BrandingTheme
            {
                WindowBackground = selected?.WindowBackground ?? WindowBackground,
                NavBackground = selected?.NavBackground ?? NavBackground,
                NavHover = selected?.NavHover ?? NavHover,
                NavSelected = selected?.NavSelected ?? NavSelected,
                NavText = selected?.NavText ?? NavText,
                NavIcon = selected?.NavIcon ?? NavIcon,
                PrimaryAccent = selected?.PrimaryAccent ?? PrimaryAccent,
                PrimaryAccentLight = selected?.PrimaryAccentLight ?? PrimaryAccentLight,
                TextDark = selected?.TextDark ?? TextDark,
                DeviceStatusBg = selected?.DeviceStatusBg ?? DeviceStatusBg,
                ContentHeaderText = selected?.ContentHeaderText ?? ContentHeaderText ?? selected?.PrimaryAccent ?? PrimaryAccent,
                DisabledBackground = selected?.DisabledBackground ?? DisabledBackground,
                DisabledForeground = selected?.DisabledForeground ?? DisabledForeground,
                ToggleOffBackground = selected?.ToggleOffBackground ?? ToggleOffBackground,
                ToggleOffBorder = selected?.ToggleOffBorder ?? ToggleOffBorder
            };
        }

        public static AppBranding? Load(string path)
        {
            // A missing file returns null rather than throwing; malformed JSON is left to
            // JsonSerializer, which throws.
            if (!File.Exists(path))
            {
                return null;
            }

            var json = File.ReadAllText(path);
            return JsonSerializer.Deserialize<AppBranding>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });
        }

        public static string? ResolvePath(string? value, string baseDirectory)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            // Blank input gives null and an absolute path is returned as it is; a relative one is
            // joined to the base, so 'logo.svg' under 'C:\app' becomes 'C:\app\logo.svg'.
            return Path.IsPathRooted(value)
                ? value
                : Path.Combine(baseDirectory, value);
        }

        private BrandingTheme? TryGetSelectedTheme()
        {
            if (Themes == null || Themes.Count == 0)
            {
                return null;
            }

            // The ActiveTheme name is tried first as an exact key, then ignoring case.
            if (!string.IsNullOrWhiteSpace(ActiveTheme))
            {
                if (Themes.TryGetValue(ActiveTheme, out var exactMatch))
                {
                    return exactMatch;
                }

                var caseInsensitiveMatch = Themes.FirstOrDefault(kvp =>
                    kvp.Key.Equals(ActiveTheme, StringComparison.OrdinalIgnoreCase));
                // FirstOrDefault yields a default pair with a null key when nothing matches, so
                // checking the key tells a real match from none.
                if (!string.IsNullOrWhiteSpace(caseInsensitiveMatch.Key))
                {
                    return caseInsensitiveMatch.Value;
                }
            }

            // With no usable ActiveTheme, the first theme the dictionary enumerates is used, so a
            // non-empty Themes always yields a theme.
            return Themes.Values.FirstOrDefault();
        }
    }
}
