/*
 * Console demo of DeviceUIConfigService. It loads a UI configuration file, then, for four model
 * names (the last deliberately unknown), sets the current device and prints view visibility, group
 * box visibility with any reason, and per-device settings. The query methods take no model
 * argument, so each block of output depends on the SetCurrentDevice call made just before it. The
 * order is therefore fixed: load the configuration, then set the device, then query.
 * IntegrationExample shows the same load-then-set sequence with a fixed model name in place of
 * real detection.
 */
using System;
using System.IO;
using LanmeLia.Models;

namespace LanmeLia.Tests
{
    /// <summary>
    /// Test class to demonstrate device UI configuration functionality
    /// </summary>
    public class DeviceUIConfigTest
    {
        public static void RunDemo()
        {
            Console.WriteLine("=== Device UI Configuration Demo ===\n");

            // Load configuration
            string configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DeviceUIConfig.json");
            // If the file is not beside the executable, the parent folder is tried. For a base
            // directory "C:\app\bin\", TrimEnd gives "C:\app\bin", so GetParent returns "C:\app"
            // and not the base directory itself. At a drive root GetParent returns null and the
            // base directory is used again.
            if (!File.Exists(configPath))
            {
                // Try parent directory (for development)
                configPath = Path.Combine(
                    Directory.GetParent(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar))?.FullName ?? AppDomain.CurrentDomain.BaseDirectory,
                    "DeviceUIConfig.json"
                );
            }

            Console.WriteLine($"Looking for config at: {configPath}");
            // A missing file only triggers a warning; loading still proceeds with the same path.
            if (!File.Exists(configPath))
            {
                Console.WriteLine("WARNING: Config file not found. Using default configuration.");
            }

            // Called whether or not the file exists, so any handling of a missing file is up to
            // the service.
            DeviceUIConfigService.LoadConfiguration(configPath);

            // Test GS915 configuration
            TestDeviceConfiguration("GS915");

            // Test GS900 configuration
            TestDeviceConfiguration("GS900");

            // Test FM6300 configuration
            TestDeviceConfiguration("FM6300");

            // Test unknown device
            TestDeviceConfiguration("UNKNOWN_MODEL");
        }

        private static void TestDeviceConfiguration(string modelName)
        {
            Console.WriteLine($"--- Testing Device: {modelName} ---");

            // Set current device
            DeviceUIConfigService.SetCurrentDevice(modelName);

            // Test view visibility
            Console.WriteLine("\nView Visibility:");
            // The same four view names are checked for every model, so the output can be compared
            // across devices.
            var views = new[] { "SystemView", "DataAcquisitionView", "GPRSSettingsView", "SMSSettingsView" };
            foreach (var view in views)
            {
                bool isVisible = DeviceUIConfigService.IsViewVisible(view);
                Console.WriteLine($"  {view}: {(isVisible ? "VISIBLE" : "HIDDEN")}");
            }

            // Test GroupBox visibility
            Console.WriteLine("\nGroupBox Configurations:");
            // Each pair is a view name plus the exact group box header text used as the lookup
            // key.
            TestGroupBoxVisibility("SystemView", "Movement Source");
            TestGroupBoxVisibility("SystemView", "Ignition Settings");
            TestGroupBoxVisibility("SystemView", "Data Protocol");
            TestGroupBoxVisibility("DataAcquisitionView", "Positioning Frequency Configuration");
            TestGroupBoxVisibility("GPRSSettingsView", "GPRS Configuration");

            // Test specific configurations
            TestSpecificConfigurations(modelName);

            Console.WriteLine();
        }

        private static void TestGroupBoxVisibility(string viewName, string groupBoxHeader)
        {
            bool isVisible = DeviceUIConfigService.IsGroupBoxVisible(viewName, groupBoxHeader);
            // The config may be null when no entry exists, hence the null-conditional access
            // before reading Reason.
            var config = DeviceUIConfigService.GetGroupBoxConfig(viewName, groupBoxHeader);
            
            string status = isVisible ? "VISIBLE" : "HIDDEN";
            // A reason is appended only when the entry exists and its Reason is non-empty.
            if (!string.IsNullOrEmpty(config?.Reason))
            {
                status += $" (Reason: {config.Reason})";
            }
            
            Console.WriteLine($"  {viewName} -> {groupBoxHeader}: {status}");
        }

        private static void TestSpecificConfigurations(string modelName)
        {
            Console.WriteLine($"\nSpecific Configurations for {modelName}:");

            // Test supported movement sources
            var movementSources = DeviceUIConfigService.GetSupportedSources("SystemView", "Movement Source");
            // An empty list prints nothing, so models without this setting produce no line.
            if (movementSources.Count > 0)
            {
                Console.WriteLine($"  Supported Movement Sources: {string.Join(", ", movementSources)}");
            }

            // Test supported protocols
            var protocols = DeviceUIConfigService.GetSupportedProtocols("SystemView", "Data Protocol");
            if (protocols.Count > 0)
            {
                Console.WriteLine($"  Supported Data Protocols: {string.Join(", ", protocols)}");
            }

            // Test field visibility
            bool showAccFields = DeviceUIConfigService.ShouldShowAccFields("DataAcquisitionView", "Positioning Frequency Configuration");
            Console.WriteLine($"  Show ACC Fields: {showAccFields}");

            // Test GPRS configuration
            int maxServers = DeviceUIConfigService.GetMaxServers("GPRSSettingsView", "GPRS Configuration");
            // Printed even when the value is zero, unlike the list settings above.
            Console.WriteLine($"  Max GPRS Servers: {maxServers}");

            // Test SMS configuration
            int maxAuthorizedNumbers = DeviceUIConfigService.GetMaxAuthorizedNumbers("SMSSettingsView", "Authorized Phone Numbers");
            // The view and header passed here are not among those checked for visibility above.
            Console.WriteLine($"  Max Authorized Phone Numbers: {maxAuthorizedNumbers}");
        }

        /// <summary>
        /// Integration example showing how to use the service in actual views
        /// </summary>
        public static void IntegrationExample()
        {
            // 1. At application startup or when loading configuration page
            DeviceUIConfigService.LoadConfiguration(
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DeviceUIConfig.json")
            );

            // 2. When device model is detected (e.g., from serial port)
            string detectedModel = DetectDeviceModel();
            // Must follow LoadConfiguration so the device is looked up in the loaded data.
            DeviceUIConfigService.SetCurrentDevice(detectedModel);
        }

        /// <summary>
        /// Returns a fixed model name every time.
        /// </summary>
        private static string DetectDeviceModel()
        {
            // This is just a placeholder
            return "GS915";
        }
    }
}
