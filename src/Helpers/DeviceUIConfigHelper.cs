/*
 * Applies per-device visibility rules from DeviceUIConfigService to WPF views. The view is shown
 * or collapsed first; if it stays visible, every GroupBox in its visual tree is looked up by its
 * header text, collapsed when the service says so, and then passed to a header-specific handler
 * that hides unsupported toggle buttons, named fields, nested server boxes or phone-number rows.
 * All lookups read from DeviceUIConfigService, which InitializeConfiguration fills from a JSON
 * file it locates and then points at a device model. The helper keeps no state of its own, so
 * calling the Apply methods again re-reads the service and re-applies the rules.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using LanmeLia.Controls;
using LanmeLia.Models;

namespace LanmeLia.Helpers
{
    public static class DeviceUIConfigHelper
    {
        /// <summary>
        /// A collapsed view keeps its group boxes as they were. The search is recursive and yields
        /// a parent before its descendants, so an outer box such as the GPRS one is handled before
        /// the server boxes nested in it. Each nested box's own IsGroupBoxVisible result is then
        /// applied afterwards and overrides what the outer handler set. Only elements already in
        /// the visual tree are found, so a view whose template is not yet applied yields no group
        /// boxes.
        /// </summary>
        public static void ApplyViewConfiguration(UserControl view, string viewName)
        {
            if (view == null)
                return;

            ApplyViewLevelConfiguration(view, viewName);

            if (view.Visibility != Visibility.Visible)
                return;

            var groupBoxes = FindVisualChildren<GroupBox>(view);
            foreach (var groupBox in groupBoxes)
            {
                ApplyGroupBoxConfiguration(groupBox, viewName);
            }
        }

        public static void ApplyGroupBoxConfiguration(GroupBox groupBox, string viewName)
        {
            if (groupBox == null || string.IsNullOrEmpty(viewName))
                return;

            // The header text is the key used for both the service lookup and the handler switch,
            // so a box without a header is left untouched.
            var header = groupBox.Header?.ToString();
            if (string.IsNullOrEmpty(header))
                return;

            // Visibility is set before the specific handler, and the handler runs even when the
            // box has just been collapsed.
            var isVisible = DeviceUIConfigService.IsGroupBoxVisible(viewName, header);
            groupBox.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;

            ApplySpecificConfigurations(groupBox, viewName, header);
        }

        public static void ApplyViewLevelConfiguration(UserControl view, string viewName)
        {
            if (view == null || string.IsNullOrEmpty(viewName))
                return;

            // With an empty viewName the method returns early and the view keeps its current
            // visibility.
            var isVisible = DeviceUIConfigService.IsViewVisible(viewName);
            view.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
        }

        public static bool IsCommandEnabled(string viewName, string commandKey)
        {
            return DeviceUIConfigService.IsCommandEnabled(viewName, commandKey);
        }

        /// <summary>
        /// Headers are matched exactly. A header not listed in the switch gets only the visibility
        /// rule, and the two phone-number headers share one handler.
        /// </summary>
        private static void ApplySpecificConfigurations(GroupBox groupBox, string viewName, string groupBoxHeader)
        {
            // A group box with no config entry gets no further changes.
            var groupBoxConfig = DeviceUIConfigService.GetGroupBoxConfig(viewName, groupBoxHeader);
            if (groupBoxConfig == null)
                return;

            switch (groupBoxHeader)
            {
                case "Movement Source":
                    ConfigureMovementSource(groupBox, groupBoxConfig);
                    break;
                case "Speed Source":
                    ConfigureSpeedSource(groupBox, groupBoxConfig);
                    break;
                case "GNSS Source":
                    ConfigureGnssSource(groupBox, groupBoxConfig);
                    break;
                case "Data Protocol":
                    ConfigureDataProtocol(groupBox, groupBoxConfig);
                    break;
                case "Sleep Settings":
                    ConfigureSleepSettings(groupBox, groupBoxConfig);
                    break;
                case "Ignition Settings":
                    ConfigureIgnitionSettings(groupBox, groupBoxConfig);
                    break;
                case "Positioning Frequency Configuration":
                    ConfigurePositioningFrequency(groupBox, groupBoxConfig);
                    break;
                case "GPRS Configuration":
                    ConfigureGprsConfiguration(groupBox, groupBoxConfig);
                    break;
                case "Center Number & SMS Alarms":
                case "Authorized Phone Numbers":
                    ConfigureAuthorizedPhoneNumbers(groupBox, groupBoxConfig);
                    break;
            }
        }

        /// <summary>
        /// Each toggle button anywhere inside the box, nested boxes included, is kept only if its
        /// ButtonText appears in SupportedSources. For example, with SupportedSources ["A"] and
        /// buttons "A" and "B", "B" is collapsed. Because supported buttons are set back to
        /// Visible, reapplying the rules can restore buttons. A null or empty list leaves every
        /// button as it is rather than hiding all of them.
        /// </summary>
        private static void ConfigureMovementSource(GroupBox groupBox, GroupBoxConfig config)
        {
            if (config.SupportedSources == null || !config.SupportedSources.Any())
                return;

            var sourceButtons = FindVisualChildren<CustomToggleButton>(groupBox);
            foreach (var button in sourceButtons)
            {
                var source = button.ButtonText;
                var isSupported = config.SupportedSources.Contains(source);
                button.Visibility = isSupported ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Same rule as ConfigureMovementSource, checked against SupportedSources.
        /// </summary>
        private static void ConfigureSpeedSource(GroupBox groupBox, GroupBoxConfig config)
        {
            if (config.SupportedSources == null || !config.SupportedSources.Any())
                return;

            var sourceButtons = FindVisualChildren<CustomToggleButton>(groupBox);
            foreach (var button in sourceButtons)
            {
                var source = button.ButtonText;
                var isSupported = config.SupportedSources.Contains(source);
                button.Visibility = isSupported ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Same rule as ConfigureMovementSource, checked against SupportedSources.
        /// </summary>
        private static void ConfigureGnssSource(GroupBox groupBox, GroupBoxConfig config)
        {
            if (config.SupportedSources == null || !config.SupportedSources.Any())
                return;

            var sourceButtons = FindVisualChildren<CustomToggleButton>(groupBox);
            foreach (var button in sourceButtons)
            {
                var source = button.ButtonText;
                var isSupported = config.SupportedSources.Contains(source);
                button.Visibility = isSupported ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Same matching rule, but checked against SupportedProtocols.
        /// </summary>
        private static void ConfigureDataProtocol(GroupBox groupBox, GroupBoxConfig config)
        {
            if (config.SupportedProtocols == null || !config.SupportedProtocols.Any())
                return;

            var protocolButtons = FindVisualChildren<CustomToggleButton>(groupBox);
            foreach (var button in protocolButtons)
            {
                var protocol = button.ButtonText;
                var isSupported = config.SupportedProtocols.Contains(protocol);
                button.Visibility = isSupported ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Same matching rule, but checked against SupportedModes.
        /// </summary>
        private static void ConfigureSleepSettings(GroupBox groupBox, GroupBoxConfig config)
        {
            if (config.SupportedModes == null || !config.SupportedModes.Any())
                return;

            var modeButtons = FindVisualChildren<CustomToggleButton>(groupBox);
            foreach (var button in modeButtons)
            {
                var mode = button.ButtonText;
                var isSupported = config.SupportedModes.Contains(mode);
                button.Visibility = isSupported ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Same rule as ConfigureMovementSource, checked against SupportedSources.
        /// </summary>
        private static void ConfigureIgnitionSettings(GroupBox groupBox, GroupBoxConfig config)
        {
            if (config.SupportedSources == null || !config.SupportedSources.Any())
                return;

            var sourceButtons = FindVisualChildren<CustomToggleButton>(groupBox);
            foreach (var button in sourceButtons)
            {
                var source = button.ButtonText;
                var isSupported = config.SupportedSources.Contains(source);
                button.Visibility = isSupported ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Only an explicit false hides the two fields. FindName resolves the names in the
        /// enclosing XAML name scope, and a missing name is skipped. Nothing here sets the fields
        /// back to Visible.
        /// </summary>
        private static void ConfigurePositioningFrequency(GroupBox groupBox, GroupBoxConfig config)
        {
            if (config.ShowAccFields == false)
            {
                var accOnField = groupBox.FindName("AccOnIntervalInput") as UIElement;
                if (accOnField != null)
                    accOnField.Visibility = Visibility.Collapsed;

                var accOffField = groupBox.FindName("AccOffIntervalInput") as UIElement;
                if (accOffField != null)
                    accOffField.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Each key in ServerCapabilities is the header of a server GroupBox nested inside this
        /// one; a key with no matching box is skipped. A disabled server is collapsed, and its
        /// protocol choices are filtered only when a Protocols list is given.
        /// </summary>
        private static void ConfigureGprsConfiguration(GroupBox groupBox, GroupBoxConfig config)
        {
            if (config.ServerCapabilities == null)
                return;

            foreach (var serverCapability in config.ServerCapabilities)
            {
                var serverName = serverCapability.Key;
                var capability = serverCapability.Value;
                
                var serverGroupBox = FindGroupBoxByHeader(groupBox, serverName);
                if (serverGroupBox != null)
                {
                    serverGroupBox.Visibility = capability.Enabled ? Visibility.Visible : Visibility.Collapsed;
                    
                    if (capability.Protocols != null)
                    {
                        ConfigureServerProtocols(serverGroupBox, capability.Protocols);
                    }
                }
            }
        }

        /// <summary>
        /// Only radio buttons whose content text contains "TCP" or "UDP" are touched; other radio
        /// buttons keep their visibility. The full content text must appear in the list. For
        /// example, content "TCP" with the list ["UDP"] is collapsed.
        /// </summary>
        private static void ConfigureServerProtocols(GroupBox serverGroupBox, List<string> supportedProtocols)
        {
            var protocolRadioButtons = FindVisualChildren<RadioButton>(serverGroupBox);
            foreach (var radioButton in protocolRadioButtons)
            {
                var protocol = radioButton.Content?.ToString();
                if (protocol != null && (protocol.Contains("TCP") || protocol.Contains("UDP")))
                {
                    var isSupported = supportedProtocols.Contains(protocol);
                    radioButton.Visibility = isSupported ? Visibility.Visible : Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// With MaxNumbers 2 and rows CenterNumber1Row to CenterNumber5Row, rows 3, 4 and 5 are
        /// collapsed, and the loop stops at the first missing name, CenterNumber6Row. A gap in the
        /// numbering also ends the loop, and rows under the limit are never made visible again.
        /// </summary>
        private static void ConfigureAuthorizedPhoneNumbers(GroupBox groupBox, GroupBoxConfig config)
        {
            // A missing or zero MaxNumbers puts no limit, so every number row stays as it is.
            if (config.MaxNumbers is not > 0)
                return;

            // Each named row holds one number's caption and input; the rows past the limit are
            // collapsed.
            for (var index = config.MaxNumbers.Value + 1; groupBox.FindName($"CenterNumber{index}Row") is UIElement row; index++)
                row.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Walks the visual tree depth-first and lazily, yielding each matching element before its
        /// descendants. Each enumeration walks the tree again, and a null root yields nothing.
        /// </summary>
        private static IEnumerable<T> FindVisualChildren<T>(DependencyObject depObj) where T : DependencyObject
        {
            if (depObj != null)
            {
                for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(depObj); i++)
                {
                    var child = System.Windows.Media.VisualTreeHelper.GetChild(depObj, i);
                    if (child is T t)
                    {
                        yield return t;
                    }

                    foreach (var childOfChild in FindVisualChildren<T>(child))
                    {
                        yield return childOfChild;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first box in that depth-first order whose header text equals the given
        /// string, or null if none matches.
        /// </summary>
        private static GroupBox FindGroupBoxByHeader(DependencyObject parent, string header)
        {
            return FindVisualChildren<GroupBox>(parent)
                .FirstOrDefault(gb => gb.Header?.ToString() == header);
        }

        /// <summary>
        /// The path is resolved before loading, and the device is selected only after the
        /// configuration has been loaded.
        /// </summary>
        public static void InitializeConfiguration(string configPath, string currentDeviceModel)
        {
            var resolvedPath = ResolveConfigPath(configPath);
            DeviceUIConfigService.LoadConfiguration(resolvedPath);
            DeviceUIConfigService.SetCurrentDevice(currentDeviceModel);
        }

        /// <summary>
        /// A given path that exists wins. Otherwise the first existing candidate is used, in this
        /// order: the base directory, the current directory, then four directories above the base
        /// directory. If none exists, the original configPath, possibly null or empty, is passed on
        /// to LoadConfiguration.
        /// </summary>
        private static string ResolveConfigPath(string configPath)
        {
            if (!string.IsNullOrWhiteSpace(configPath) && System.IO.File.Exists(configPath))
                return configPath;

            var candidates = new List<string>
            {
                System.IO.Path.Combine(AppContext.BaseDirectory, "DeviceUIConfig.json"),
                System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "DeviceUIConfig.json"),
                System.IO.Path.GetFullPath(System.IO.Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "DeviceUIConfig.json"))
            };

            var existing = candidates.FirstOrDefault(System.IO.File.Exists);
            return existing ?? configPath;
        }
    }
}
