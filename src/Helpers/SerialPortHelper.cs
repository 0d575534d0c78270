/*
 * Sends text commands to modem-style serial devices, reads the reply lines and picks out the line
 * that carries the answer. A version probe, chosen by the port's device description, records a
 * per-port read profile (how many lines to read and which one holds the reply). Later commands on
 * that port use the profile, and heuristics take over when there is none. Commands are also spaced
 * per port using timing rules loaded from a JSON file, which is cached until the file's write time
 * changes. Port discovery reads device names through WMI and falls back to probing every COM port
 * when WMI throws.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;

namespace LanmeLia.Helpers
{
    /// <summary>
    /// Each instance holds only a version string, while every profile, timestamp and cached rule is
    /// static and shared by all instances and all ports.
    /// </summary>
    public class SerialPortHelper
    {
        /// <summary>
        /// Keyed by port name and written only by BuildVersionResponseAndSaveProfile; each new
        /// version probe on a port replaces that port's entry.
        /// </summary>
        private static readonly ConcurrentDictionary<string, PortReadProfile> PortReadProfiles = new ConcurrentDictionary<string, PortReadProfile>();
        /// <summary>
        /// UTC time of the latest write to each port, read by ApplyVersionCommandGapIfNeeded to
        /// work out how long to wait before the next write.
        /// </summary>
        private static readonly ConcurrentDictionary<string, DateTime> LastCommandSentAtByPort = new ConcurrentDictionary<string, DateTime>();
        /// <summary>
        /// Guards both the cached rule list and the file timestamp it was loaded for, so the pair
        /// is always read and replaced together.
        /// </summary>
        private static readonly object SerialCommandTimingConfigLock = new object();
        /// <summary>
        /// MinValue also stands for an absent config file, so when no file exists the defaults are
        /// loaded once and then served from the cache until the file appears.
        /// </summary>
        private static DateTime _serialCommandTimingConfigLastWriteUtc = DateTime.MinValue;
        private static List<SerialCommandTimingRule> _cachedSerialCommandTimingRules;
        /// <summary>
        /// Case-insensitive binding lets "versionPrefix" and "VersionPrefix" in the JSON fill the
        /// same property.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
        };
        /// <summary>
        /// Device filter patterns for REPL ports
        /// </summary>
        public static readonly string[] CommonReplDevicePatterns = new[] 
        {
            "Quectel USB REPL Port",
            "Quectel USB NMEA Port", 
            "AICXTEK AT",

            "Simcom HS-USB AT PORT 9011",
            "SimTech HS-USB AT PORT 9011",
            "Simtech HS-USB AT PORT 9011",
            "Neoway USB OPEN_CON",
            
            "USB 串行设备",        // Chinese
            "USB Serial Device",   // English
            "Dispositivo serie USB" // Spanish
        };

        /// <summary>
        /// LineCount caps how many lines a command read takes; ResponseLineIndex is the position of
        /// the answer among those lines.
        /// </summary>
        private sealed class PortReadProfile
        {
            public int LineCount { get; set; }
            public int ResponseLineIndex { get; set; }
        }

        /// <summary>
        /// Matched by version prefix; a value of 0 in GapMs or ReadTimeoutMs means the rule does
        /// not set that timing, and lookups skip it for that purpose.
        /// </summary>
        private sealed class SerialCommandTimingRule
        {
            public string VersionPrefix { get; set; } = string.Empty;
            public int GapMs { get; set; }
            public int ReadTimeoutMs { get; set; }
        }

        /// <summary>
        /// JSON root shape expected in the config file: an object with a "Rules" array.
        /// </summary>
        private sealed class SerialCommandTimingConfig
        {
            public List<SerialCommandTimingRule> Rules { get; set; } = new List<SerialCommandTimingRule>();
        }

        private string version;
        /// <summary>
        /// The version given here drives command wrapping, gap and timeout rules for every
        /// SendAndGetResponse call on this instance.
        /// </summary>
        public SerialPortHelper(string version)
        {
            this.version = version;
        }

        /// <summary>
        /// Sends "PARAM#" and fills a fixed set of fields from "LABEL:value" pairs split on ';';
        /// fields whose label never appears keep their placeholder text. For "IMEI:123;SOS
        /// NUMBER:456" the loop sets Imei to "123" and SosNumbers to "456". If a label repeats, the
        /// last value wins.
        /// </summary>
        public static object getDeviceData(SerialPort serialPort, string version)
        {
            // An anonymous type works as the result record; each `with` builds a copy that differs
            // in one property, so all fields keep their types and names.
            var deviceData = new
            {
                Imei = "Not Found",
                Iccid = "Not Found",
                Imsi = "Not Found",
                Timer = "N/A",
                Sends = "N/A",
                Hbt = "N/A",
                SosNumbers = "N/A",
                SensorSet = "N/A",
                DefenseTime = "N/A",
                TimeZone = "N/A",
                Version = "Not Found",
                PowerLevel = "Not Found"
            };
            // The response is the single line chosen by SelectCommandResponse, not the whole
            // reply, so only pairs on that line are parsed.
            string response = TrySendAndGetResponse(serialPort, version, "PARAM#");


            if (!string.IsNullOrEmpty(response))
            {


                // Define patterns and their corresponding labels
                Regex regex = new Regex(@"([\w ]+|POWERLEVEL_OK):([^;]+)", RegexOptions.IgnoreCase);
                foreach (Match match in regex.Matches(response))
                {
                    // Upper-casing the trimmed label makes the switch match labels in any case,
                    // e.g. "Version" becomes "VERSION".
                    string label = match.Groups[1].Value.Trim().ToUpper();
                    string value = match.Groups[2].Value.Trim();

                    switch (label)
                    {
                        case "IMEI":
                            deviceData = deviceData with { Imei = value };
                            break;
                        case "ICCID":
                            deviceData = deviceData with { Iccid = value };
                            break;
                        case "IMSI":
                            deviceData = deviceData with { Imsi = value };
                            break;
                        case "TIMER":
                            deviceData = deviceData with { Timer = value };
                            break;
                        case "SENDS":
                            deviceData = deviceData with { Sends = value };
                            break;
                        case "HBT":
                            deviceData = deviceData with { Hbt = value };
                            break;
                        case "SOS NUMBER":
                            deviceData = deviceData with { SosNumbers = value };
                            break;
                        case "SENSORSET":
                            deviceData = deviceData with { SensorSet = value };
                            break;
                        case "DEFENSE TIME":
                            deviceData = deviceData with { DefenseTime = value };
                            break;
                        case "TIMEZONE":
                            deviceData = deviceData with { TimeZone = value };
                            break;
                        case "VERSION":
                            deviceData = deviceData with { Version = value };
                            break;
                        case "POWERLEVEL_OK":
                            deviceData = deviceData with { PowerLevel = value };
                            break;
                    }
                }

                // This plain-text notice overrides any SOS value parsed above, because it is
                // checked after the loop.
                if (response.Contains("Center number is empty"))
                    deviceData = deviceData with { SosNumbers = "Center number empty" };

            }

            return deviceData;

        }

        /// <summary>
        /// Uses the version passed to the constructor, so one instance serves one device family.
        /// </summary>
        public string SendAndGetResponse(SerialPort tempPort, string command)
        {
            return TrySendAndGetResponse(tempPort, version, command);
        }

        /// <summary>
        /// The steps are: wrap the command for the listed families, add the line terminator, flush
        /// stale input, wait out the per-port gap, write, then read and select a line. For a
        /// "GS900LA_" version, "PARAM#" becomes "AT^GT_CM=PARAM#" plus the terminator. The
        /// unwrapped form is kept so an echo of either form is recognised.
        /// </summary>
        private static string TrySendAndGetResponse(SerialPort tempPort, string version, string command)
        {
            string originalCommand = command;

            // These prefix checks are case-sensitive, unlike the rule matching in
            // ResolveRequiredGapMs.
            if (version.StartsWith("GS915_")
                || version.StartsWith("GS9X5_")
                || version.StartsWith("GS935_")
                || version.StartsWith("GS900_")
                || version.StartsWith("GS900LA_")
                || version.StartsWith("GS900EC_")
                || version.StartsWith("HE114ULC")
                || version.StartsWith("S20_4G_"))
            {
                // Skipping already-wrapped commands prevents a double "AT^GT_CM=" prefix.
                if (!command.StartsWith("AT^GT_CM="))
                {
                    command = "AT^GT_CM=" + command;
                }
            }

            if (!command.EndsWith(AppConstants.SERIAL_PORT_DEFAULT_NEW_LINE))
            {
                command += AppConstants.SERIAL_PORT_DEFAULT_NEW_LINE;
            }

            // Discards any bytes still buffered from earlier traffic so they are not read as this
            // command's reply.
            tempPort.ReadExisting();
            // The gap is measured against the previous write, so it must run before the write and
            // before the timestamp below is updated.
            ApplyVersionCommandGapIfNeeded(tempPort, version);
            tempPort.WriteLine(command);
            if (!string.IsNullOrWhiteSpace(tempPort.PortName))
            {
                // Recorded right after the write so the next command's gap counts from this send.
                LastCommandSentAtByPort[tempPort.PortName] = DateTime.UtcNow;
            }

            // With no profile the count stays 0, which makes the reader use its 8-line cap and
            // stop at "OK".
            int expectedLineCount = 0;
            if (!string.IsNullOrWhiteSpace(tempPort.PortName) &&
                PortReadProfiles.TryGetValue(tempPort.PortName, out var profile))
            {
                expectedLineCount = profile.LineCount;
            }

            // The timeout applies to each ReadLine call, not to the whole reply.
            int readTimeoutMs = ResolveCommandReadTimeoutMs(version, tempPort.ReadTimeout);
            var lines = ReadCommandLinesByReadLine(
                tempPort,
                expectedLineCount,
                8,
                readTimeoutMs);
            // The original command is passed along so an echo without the "AT^GT_CM=" prefix is
            // also skipped.
            return SelectCommandResponse(tempPort, lines, command, originalCommand);
        }

        /// <summary>
        /// Blocks the calling thread until the rule's GapMs has passed since the last write on this
        /// port. With a 100 ms gap and a last send 30 ms ago it sleeps 70 ms. The first command on
        /// a port never waits, because there is no timestamp yet.
        /// </summary>
        private static void ApplyVersionCommandGapIfNeeded(SerialPort tempPort, string version)
        {
            if (tempPort == null || string.IsNullOrWhiteSpace(tempPort.PortName))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(version))
            {
                return;
            }

            int requiredGapMs = ResolveRequiredGapMs(version);
            if (requiredGapMs <= 0)
            {
                return;
            }

            if (!LastCommandSentAtByPort.TryGetValue(tempPort.PortName, out var lastSentAt))
            {
                return;
            }

            var elapsed = DateTime.UtcNow - lastSentAt;
            // The cast drops fractions, so 29.9 ms counts as 29 and the sleep can run up to 1 ms
            // longer than strictly needed.
            int elapsedMs = (int)elapsed.TotalMilliseconds;
            if (elapsedMs >= requiredGapMs)
            {
                return;
            }

            int remaining = requiredGapMs - elapsedMs;
            if (remaining > 0)
            {
                Thread.Sleep(remaining);
            }
        }

        /// <summary>
        /// The first rule in list order with a matching prefix and a positive gap wins. The
        /// defaults list both "VERSION:GS900LA_" and "GS900LA_", so a version string with or
        /// without that label matches.
        /// </summary>
        private static int ResolveRequiredGapMs(string version)
        {
            foreach (var rule in GetSerialCommandTimingRules())
            {
                if (!string.IsNullOrWhiteSpace(rule.VersionPrefix) &&
                    rule.GapMs > 0 &&
                    version.StartsWith(rule.VersionPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    return rule.GapMs;
                }
            }

            return 0;
        }

        /// <summary>
        /// Reloads only when the file's write time differs from the cached one; otherwise the same
        /// list instance is returned to every caller.
        /// </summary>
        private static IEnumerable<SerialCommandTimingRule> GetSerialCommandTimingRules()
        {
            lock (SerialCommandTimingConfigLock)
            {
                // Resolved against the application's base directory, not the working directory.
                string configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config", "SerialCommandGapProfiles.json");
                DateTime currentWriteUtc = DateTime.MinValue;
                if (File.Exists(configPath))
                {
                    currentWriteUtc = File.GetLastWriteTimeUtc(configPath);
                }

                if (_cachedSerialCommandTimingRules != null &&
                    currentWriteUtc == _serialCommandTimingConfigLastWriteUtc)
                {
                    return _cachedSerialCommandTimingRules;
                }

                _serialCommandTimingConfigLastWriteUtc = currentWriteUtc;
                _cachedSerialCommandTimingRules = LoadSerialCommandTimingRules(configPath);
                return _cachedSerialCommandTimingRules;
            }
        }

        /// <summary>
        /// Returns the first matching rule's ReadTimeoutMs, else the port's own timeout if
        /// positive, else the app constant. "GS950EC_1.0" gets 5000. "GS900LA_1.0" matches only a
        /// rule without ReadTimeoutMs, so it falls back. A port left at SerialPort.InfiniteTimeout
        /// (-1) also falls to the constant.
        /// </summary>
        private static int ResolveCommandReadTimeoutMs(string version, int currentReadTimeoutMs)
        {
            int fallback = currentReadTimeoutMs > 0 ? currentReadTimeoutMs : AppConstants.SERIAL_PORT_READ_TIMEOUT_MS;
            if (string.IsNullOrWhiteSpace(version))
            {
                return fallback;
            }

            foreach (var rule in GetSerialCommandTimingRules())
            {
                if (!string.IsNullOrWhiteSpace(rule.VersionPrefix) &&
                    rule.ReadTimeoutMs > 0 &&
                    version.StartsWith(rule.VersionPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    return rule.ReadTimeoutMs;
                }
            }

            return fallback;
        }

        /// <summary>
        /// The built-in defaults are returned when the file is missing, blank, has no rules, or
        /// fails to read or parse. File rules replace the defaults entirely rather than being
        /// merged, and if every file rule is filtered out the result is an empty list.
        /// </summary>
        private static List<SerialCommandTimingRule> LoadSerialCommandTimingRules(string configPath)
        {
            var defaults = new List<SerialCommandTimingRule>
            {
                new SerialCommandTimingRule { VersionPrefix = "VERSION:GS900LA_", GapMs = 100 },
                new SerialCommandTimingRule { VersionPrefix = "VERSION:GS900EC_", GapMs = 100, ReadTimeoutMs = 4000 },
                new SerialCommandTimingRule { VersionPrefix = "GS900LA_", GapMs = 100 },
                new SerialCommandTimingRule { VersionPrefix = "GS900EC_", GapMs = 100, ReadTimeoutMs = 4000 },
                new SerialCommandTimingRule { VersionPrefix = "VERSION:GS950EC_", ReadTimeoutMs = 5000 },
                new SerialCommandTimingRule { VersionPrefix = "GS950EC_", ReadTimeoutMs = 5000 }
            };

            try
            {
                if (!File.Exists(configPath))
                {
                    return defaults;
                }

                string json = File.ReadAllText(configPath);
                if (string.IsNullOrWhiteSpace(json))
                {
                    return defaults;
                }

                var parsed = JsonSerializer.Deserialize<SerialCommandTimingConfig>(json, JsonOptions);
                if (parsed?.Rules == null || parsed.Rules.Count == 0)
                {
                    return defaults;
                }

                // Keeps only rules with a prefix and at least one positive timing, so a rule can
                // set just a gap or just a timeout.
                return parsed.Rules.Where(r => r != null &&
                    !string.IsNullOrWhiteSpace(r.VersionPrefix) &&
                    (r.GapMs > 0 || r.ReadTimeoutMs > 0)).ToList();
            }
            catch
            {
                return defaults;
            }
        }

        /// <summary>
        /// Try to send a version command to a serial port and get a response.
        /// </summary>
        public static string TrySendAndGetVersionResponseByPortDesc(SerialPort tempPort, string portDesc)
        {
            // Picks the version command from the description prefix; these prefixes are distinct,
            // so at most one branch sets it. An empty command means the description is unknown,
            // and the method returns "" without writing anything.
            string normalVerCommand = "";
            // Timing windows passed to ReadResponseLinesForVersion; the REPL port branch raises
            // the first-byte wait to 350 ms.
            int firstByteWaitMs = 300;
            int quietMs = 40;
            int maxTotalWaitMs = 1200;
            //this is specific for REPL ports using the version command.

            if (portDesc.StartsWith("Quectel USB REPL Port"))
            {
                normalVerCommand = "AT^GT_CM=VERSION\r\n";
                firstByteWaitMs = 350;
            }



            if (portDesc.StartsWith("Quectel USB NMEA Port"))
            {
                normalVerCommand = "VERSION#\r\n";
            }

            if (portDesc.StartsWith("AICXTEK AT"))
            {

                normalVerCommand = "AT^GT_CM=VERSION\r\n";
            }

            if (portDesc.StartsWith("Simcom HS-USB AT PORT 9011") || portDesc.StartsWith("SimTech HS-USB AT PORT 9011") || portDesc.StartsWith("Simtech HS-USB AT PORT 9011"))
            {
                // These ports get "AT+LOG,0#" first and a 50 ms pause. Its reply is not read here,
                // and any part that has already arrived is flushed by the ReadExisting call before
                // the version write.
                tempPort.ReadExisting();
                tempPort.WriteLine("AT+LOG,0#\r\n");
                if (!string.IsNullOrWhiteSpace(tempPort.PortName))
                {
                    LastCommandSentAtByPort[tempPort.PortName] = DateTime.UtcNow;
                }
                Thread.Sleep(50);
                normalVerCommand = "VERSION#\r\n";
            }

            if (portDesc.StartsWith("Neoway USB OPEN_CON"))
            {
                normalVerCommand = "AT^GT_CM=VERSION\r\n";
            }


            if (portDesc.StartsWith("USB 串行设备") || portDesc.StartsWith("USB Serial Device") || portDesc.StartsWith("Dispositivo serie USB"))
            {
                normalVerCommand = "VERSION#\r\n";
            }


            if (string.IsNullOrEmpty(normalVerCommand))
            {
                return string.Empty;
            }

            // Unlike TrySendAndGetResponse, the probe uses no gap rule and no prefix wrapping,
            // because the command already comes fully formed from the description.
            tempPort.ReadExisting();
            tempPort.WriteLine(normalVerCommand);
            if (!string.IsNullOrWhiteSpace(tempPort.PortName))
            {
                LastCommandSentAtByPort[tempPort.PortName] = DateTime.UtcNow;
            }

            // Reads by byte polling instead of ReadLine so a silent port costs only the first-byte
            // wait, not a full read timeout.
            var lines = ReadResponseLinesForVersion(
                tempPort,
                firstByteWaitMs,
                quietMs,
                maxTotalWaitMs);
            // Stores the port's read profile as a side effect, so this probe should run before
            // commands that rely on the profile.
            return BuildVersionResponseAndSaveProfile(tempPort, lines, normalVerCommand);
               
        }

        /// <summary>
        /// Scan available serial ports for REPL-type versions using the version# command
        /// </summary>
        private static Dictionary<string, string> ScanReplPortsUsingVersionCommand()
        {
            // Opens each reported port in turn and keys the results by port name. Ports that fail,
            // time out or reply with any text containing "ERROR" are left out.
            var replPorts = new Dictionary<string, string>();
            var ports = SerialPort.GetPortNames();
            Logger.WriteInfo("Starting REPL port scan using version# command");

            foreach (string portName in ports)
            {
                try
                {
                    // Try the version# command and see if it responds
                    var response = TestPortWithVersionCommand(portName);
                    
                    // Test failures come back as the literal "ERROR", so this check drops them
                    // together with device error replies.
                    if (!string.IsNullOrEmpty(response) && !response.Contains("ERROR"))
                    {
                        // This default label matches none of the known description prefixes, so a
                        // later version probe on such a port returns "".
                        string portDesc = $"Detected REPL Port: {portName}";

                        // Check if this looks like a REPL response
                        if (Regex.Match(response, @"VERSION:(.+?)(?=\r\n|$)", RegexOptions.IgnoreCase).Success)
                        {
                            // Try to guess port type from response content
                            if (response.Contains("GS950"))
                            {
                                // The relabelled names start with a known pattern, so
                                // TrySendAndGetVersionResponseByPortDesc will pick VERSION# for
                                // the first and AT^GT_CM=VERSION for the second.
                                portDesc = $"USB 串行设备 ({portName})";
                            }
                            else if (response.Contains("GS935"))
                            {
                                portDesc = $"AICXTEK AT ({portName})";
                            }
                        }

                        replPorts[portName] = portDesc;
                        Logger.WriteInfo($"Found REPL port {portName}: {portDesc}");
                    }
                }
                catch (Exception ex)
                {
                    // Failures are only logged at debug level so one bad port does not stop the
                    // scan.
                    Logger.WriteDebug($"Port {portName} test failed: {ex.Message}");
                }
            }

            Logger.WriteInfo($"REPL port scan complete. Found {replPorts.Count} REPL ports.");
            return replPorts;
        }

        /// <summary>
        /// Test a specific port with the version# command
        /// </summary>
        private static string TestPortWithVersionCommand(string portName)
        {
            // Uses the app's default line settings with DTR and RTS raised; the using block closes
            // and disposes the port on every path.
            using (var port = new SerialPort(portName, AppConstants.SERIAL_PORT_DEFAULT_BAUD_RATE, AppConstants.SERIAL_PORT_DEFAULT_PARITY, AppConstants.SERIAL_PORT_DEFAULT_DATA_BITS, AppConstants.SERIAL_PORT_DEFAULT_STOP_BITS))
            {
                port.ReadTimeout = AppConstants.SERIAL_PORT_READ_TIMEOUT_MS;
                port.WriteTimeout = AppConstants.SERIAL_PORT_WRITE_TIMEOUT_MS;
                port.NewLine = AppConstants.SERIAL_PORT_DEFAULT_NEW_LINE;
                port.DtrEnable = true;
                port.RtsEnable = true;

                try
                {
                    port.Open();
                    if (!port.IsOpen) return "";

                    port.ReadExisting();
                    // WriteLine appends the port's NewLine after the explicit CRLF.
                    port.WriteLine(@"VERSION#" + "\r\n");

                    // Wait for response
                    string response = port.ReadLine()?.Trim() ?? string.Empty;
                    // A blank first line (for example the empty remainder after a CRLF) leads to a
                    // read of whatever else is buffered.
                    if (string.IsNullOrEmpty(response))
                    {
                        response = port.ReadExisting().Trim();

                        // On this exact error reply the command is retried in the "AT^GT_CM="
                        // form.
                        if (response == "+CME ERROR: 51")
                        {
                            port.WriteLine(@"AT^GT_CM=VERSION" + "\r\n");

                            // A second blank line gets one more ReadLine, and the rest of the
                            // buffer is then discarded.
                            response = port.ReadLine()?.Trim() ?? string.Empty;
                            if (string.IsNullOrEmpty(response))
                            {
                                response = port.ReadLine().Trim();
                                port.ReadExisting();
                            }

                           
                        }

                    }

                    return response;
                }
                catch
                {
                    // Any exception, including a ReadLine timeout or a port in use, becomes
                    // "ERROR".
                    return "ERROR";
                }
            }
        }

        /// <summary>
        /// Get filtered serial port descriptions with fallback to active port scanning
        /// </summary>
        public static Dictionary<string, string> GetFilteredSerialPortDescriptions(
            string[] devicePatterns, 
            Dictionary<string, string> fallbackPatterns = null)
        {
            // Lists WMI PnP entities whose name contains "(COM", such as "Quectel USB REPL Port
            // (COM7)". It keeps those that start with one of the patterns, ignoring case, and maps
            // "COM7" to the full name. Only a ManagementException triggers the scanning fallback;
            // other exceptions propagate.
            var portDescriptions = new Dictionary<string, string>();

            try
            {
                string query = "SELECT Name FROM Win32_PnPEntity WHERE Name LIKE '%(COM%'";
                
                // Use EnumerationOptions.Timeout so the WMI query cannot hang
                var ports = new List<ManagementBaseObject>();
                // Results are copied to a list inside the using block, so the searcher is disposed
                // before the names are processed.
                using (var searcher = new ManagementObjectSearcher("root\\CIMV2", query, new System.Management.EnumerationOptions { Timeout = TimeSpan.FromSeconds(10) }))
                {
                    foreach (ManagementBaseObject obj in searcher.Get())
                    {
                        ports.Add(obj);
                    }
                }

                foreach (var obj in ports)
                {
                    string friendlyName = obj["Name"]?.ToString() ?? "Unknown Device";

                    // Check if this is a REPL device based on patterns
                    bool isReplDevice = false;

                    foreach (string pattern in devicePatterns)
                    {
                        if (friendlyName.StartsWith(pattern, StringComparison.OrdinalIgnoreCase))
                        {
                            isReplDevice = true;
                            break;
                        }
                    }

                    if (isReplDevice)
                    {
                        // Extract the COM port number from the name
                        var match = Regex.Match(friendlyName, @"COM(\d+)", RegexOptions.IgnoreCase);
                        if (match.Success)
                        {
                            string port = $"COM{match.Groups[1].Value}";
                            // When two entities report the same COM number, the first one
                            // enumerated keeps the entry.
                            if (!portDescriptions.ContainsKey(port))
                            {
                                portDescriptions[port] = friendlyName;
                            }
                            
                        }
                    }
                }
            }
            catch (ManagementException wmiEx)
            {
                // WMI failed - fallback to active port scanning
                Logger.LogWmiFallback(wmiEx, SerialPort.GetPortNames().Length);
                
                // The scan probes every port name the system reports and does not consult
                // devicePatterns.
                var replPorts = ScanReplPortsUsingVersionCommand();
                // Add scanned ports to results
                foreach (var kvp in replPorts)
                {
                    portDescriptions[kvp.Key] = kvp.Value;
                }
            }

            return portDescriptions;
        }

        /// <summary>
        /// Reads up to maxLines lines with ReadLine under a temporary timeout, then restores the
        /// port's previous timeout. Reading stops on a timeout or port error, on an error line, or
        /// on "OK" when no expected count is given. Blank lines still use up a loop pass, so with
        /// an expected count of 3 a reply of "", "X", "OK" yields just "X" and "OK".
        /// </summary>
        private static List<string> ReadCommandLinesByReadLine(
            SerialPort tempPort,
            int expectedLineCount = 0,
            int fallbackMaxLines = 8,
            int readTimeoutOverrideMs = 0)
        {
            var allLines = new List<string>();
            // If the caller has explicitly supplied an expected count use it;
            // otherwise fall back to the caller-controlled maximum.
            int maxLines = expectedLineCount > 0 ? expectedLineCount : fallbackMaxLines;
            int previousReadTimeout = tempPort.ReadTimeout;
            int effectiveReadTimeout = readTimeoutOverrideMs > 0
                ? readTimeoutOverrideMs
                : (previousReadTimeout > 0 ? previousReadTimeout : AppConstants.SERIAL_PORT_READ_TIMEOUT_MS);

            try
            {
                // A closed port yields an empty list, and SelectCommandResponse turns that into
                // "".
                if (tempPort == null || !tempPort.IsOpen) return allLines;

                tempPort.ReadTimeout = effectiveReadTimeout;

                // The IsOpen check lets the loop end cleanly if the port closes between lines.
                for (int i = 0; i < maxLines && tempPort.IsOpen; i++)
                {
                    string line;
                    try
                    {
                        line = tempPort.ReadLine().Trim();
                    }
                    catch (TimeoutException)
                    {
                        // Each of these catches ends the read and keeps the lines gathered so far,
                        // so a timeout after the answer line is normal, not a failure.
                        break;
                    }
                    catch (ObjectDisposedException)
                    {
                        break;
                    }
                    catch (InvalidOperationException)
                    {
                        break;
                    }
                    catch (IOException)
                    {
                        break;
                    }

                    if (string.IsNullOrEmpty(line)) continue;

                    allLines.Add(line);

                    // Stop as soon as we see an error/failure line — no need to
                    // wait for the full OK or expected count.
                    if (IsAbnormalResponseLine(line))
                    {
                        // The error line is kept as the last entry so SelectCommandResponse can
                        // return it.
                        break;
                    }

                    // If no expected count was supplied (command path), stop at OK
                    // so we don't read past the command terminator.
                    if (expectedLineCount <= 0 && line.Equals("OK", StringComparison.OrdinalIgnoreCase))
                    {
                        // With a profile count the loop does not stop at "OK", because the profile
                        // already bounds how many lines to read.
                        break;
                    }
                }
            }
            finally
            {
                try
                {
                    // The timeout is put back only on an open port; the catches cover a port
                    // disposed or closed meanwhile.
                    if (tempPort != null && tempPort.IsOpen)
                    {
                        tempPort.ReadTimeout = previousReadTimeout;
                    }
                }
                catch (ObjectDisposedException)
                {
                }
                catch (InvalidOperationException)
                {
                }
            }

            return allLines;
        }

        /// <summary>
        /// Polls BytesToRead every 10 ms and has three exits: no bytes by firstByteWaitMs, a quiet
        /// gap of quietMs after the last bytes, or maxTotalWaitMs overall. With the defaults, bytes
        /// arriving at 100 ms followed by 40 ms of silence end the read at about 140 ms. A silent
        /// port ends at 300 ms.
        /// </summary>
        private static List<string> ReadResponseLinesForVersion(
            SerialPort tempPort,
            int firstByteWaitMs = 300,
            int quietMs = 40,
            int maxTotalWaitMs = 1200)
        {
            var raw = new StringBuilder();
            var sw = Stopwatch.StartNew();
            var quietSw = Stopwatch.StartNew();
            bool receivedAnyData = false;

            while (sw.ElapsedMilliseconds < maxTotalWaitMs)
            {
                if (tempPort.BytesToRead > 0)
                {
                    raw.Append(tempPort.ReadExisting());
                    receivedAnyData = true;
                    // Each new chunk restarts the quiet timer, so a reply that keeps trickling in
                    // is read until the 1200 ms cap.
                    quietSw.Restart();

                    // If we already have an error/failure line, return immediately.
                    var splitLines = SplitRawLines(raw.ToString());
                    if (splitLines.Any(IsAbnormalResponseLine))
                    {
                        return splitLines;
                    }
                }
                else
                {
                    if (!receivedAnyData)
                    {
                        // Wait longer for first byte to handle command-mode lag.
                        if (sw.ElapsedMilliseconds >= firstByteWaitMs)
                        {
                            break;
                        }
                    }
                    else
                    {
                        // We already got response bytes, wait only for short trailing quiet window.
                        if (quietSw.ElapsedMilliseconds >= quietMs)
                        {
                            break;
                        }
                    }

                    Thread.Sleep(10);
                }
            }

            return SplitRawLines(raw.ToString());
        }

        /// <summary>
        /// Splits on CRLF or LF, trims each piece and drops empty ones: "\r\nVERSION:X\r\nOK\r\n"
        /// gives ["VERSION:X", "OK"].
        /// </summary>
        private static List<string> SplitRawLines(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return new List<string>();
            }

            return raw
                .Split(new[] { "\r\n", "\n" }, StringSplitOptions.None)
                .Select(x => x.Trim())
                .Where(x => !string.IsNullOrEmpty(x))
                .ToList();
        }

        /// <summary>
        /// Picks the version line and saves a profile with the total line count and that line's
        /// index. For ["VERSION#", "VERSION:GS950EC_1", "OK"], the first VERSION line is the echo,
        /// so the colon step picks index 1 and the profile is {3, 1}.
        /// </summary>
        private static string BuildVersionResponseAndSaveProfile(SerialPort tempPort, List<string> lines, string versionCommand)
        {
            if (lines.Count == 0)
            {
                return string.Empty;
            }

            int normalResponseIndex = FindNormalResponseIndex(
                lines,
                versionCommand,
                "VERSION#");
            string normalResponse = lines[normalResponseIndex];

            if (!string.IsNullOrWhiteSpace(tempPort.PortName))
            {
                int lineCount = lines.Count;
                int responseLineIndex = normalResponseIndex;

                // Case-sensitive check; replies in this layout get a fixed profile of two lines
                // with the answer second, whatever was seen in the probe.
                if (normalResponse.StartsWith("Version: S20_4G_"))
                {
                    // Read two lines and take the second one as the response for this layout.
                    lineCount = 2;
                    responseLineIndex = 1;
                }

                PortReadProfiles[tempPort.PortName] = new PortReadProfile
                {
                    LineCount = lineCount,
                    ResponseLineIndex = responseLineIndex
                };
            }

            // Return only the version line to avoid concatenating responses with NEWLINE characters in downstream logic
            return normalResponse;
        }

        /// <summary>
        /// An error line takes priority. Next comes the profile's index, which applies to every
        /// command on the port, not just the version. Otherwise the heuristics in
        /// FindNormalResponseIndex decide. A profile index outside the lines actually read falls
        /// through to the heuristics.
        /// </summary>
        private static string SelectCommandResponse(SerialPort tempPort, List<string> lines, string sentCommand, string originalCommand)
        {
            if (lines.Count == 0)
            {
                return string.Empty;
            }

            // Surface any abnormal line (ERROR:/UNKNOWN CMD!/+CME ERROR:) before
            // falling back to profile-based index — prevents stale cached profile
            // from short-circuiting error detection after a parameter-length change.
            string abnormalLine = lines.FirstOrDefault(IsAbnormalResponseLine);
            if (!string.IsNullOrEmpty(abnormalLine))
            {
                return abnormalLine;
            }

            // Fast path for known command-mode behavior.
            if (!string.IsNullOrWhiteSpace(tempPort.PortName) &&
                PortReadProfiles.TryGetValue(tempPort.PortName, out var profile) &&
                profile.ResponseLineIndex >= 0 &&
                profile.ResponseLineIndex < lines.Count)
            {
                return lines[profile.ResponseLineIndex];
            }

            // Fallback: keyword match → colon match → last-resort non-echo line.
            int normalResponseIndex = FindNormalResponseIndex(
                lines,
                sentCommand,
                originalCommand);
            return lines[normalResponseIndex];
        }

        /// <summary>
        /// Prefix checks, so "ERROR", "ERROR: 3" and "+CME ERROR: 10" all count, but a line that
        /// only contains "ERROR" later does not.
        /// </summary>
        private static bool IsAbnormalResponseLine(string line)
        {
            if (string.IsNullOrEmpty(line))
            {
                return false;
            }

            return line.StartsWith("ERROR", StringComparison.OrdinalIgnoreCase)
                || line.StartsWith("UNKNOWN CMD!", StringComparison.OrdinalIgnoreCase)
                || line.StartsWith("+CME ERROR", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns an index into lines in three steps: the first VERSION line if it is not an echo,
        /// then the first non-echo line containing ':' or ';', then the first line that is neither
        /// "OK" nor an echo. Only the first VERSION line is tested in the first step. If nothing
        /// qualifies, as with ["OK"], it returns 0.
        /// </summary>
        private static int FindNormalResponseIndex(List<string> lines, params string[] sentCommands)
        {
            if (lines.Count == 0)
            {
                return 0;
            }

            // Trimming here matches the trimmed lines, so "VERSION#\r\n" compares equal to the
            // echoed "VERSION#".
            string[] normalizedCommands = sentCommands
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim())
                .ToArray();

            // 1st: first line with the VERSION keyword, unless it is the command echo.
            int keywordMatch = lines.FindIndex(x => x.IndexOf("VERSION", StringComparison.OrdinalIgnoreCase) >= 0);
            if (keywordMatch >= 0 && !IsCommandEcho(lines[keywordMatch], normalizedCommands))
            {
                return keywordMatch;
            }

            // 2nd: first data-bearing line (contains : or ;) that is not the command echo.
            // Handles GS900LA PARAM key-value lines.
            int colonMatch = lines.FindIndex(x =>
                (x.Contains(":") || x.Contains(";")) &&
                !IsCommandEcho(x, normalizedCommands));
            if (colonMatch >= 0)
            {
                return colonMatch;
            }

            // 3rd: last-resort — return the first non-OK, non-echo line.
            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i];
                if (!line.Equals("OK", StringComparison.OrdinalIgnoreCase) &&
                    !IsCommandEcho(line, normalizedCommands))
                {
                    return i;
                }
            }

            return 0;
        }

        /// <summary>
        /// A line is an echo only if it equals one of the commands exactly, ignoring case and
        /// surrounding whitespace; an echo with any extra characters is not recognised.
        /// </summary>
        private static bool IsCommandEcho(string line, params string[] sentCommands)
        {
            if (string.IsNullOrWhiteSpace(line) || sentCommands == null || sentCommands.Length == 0)
            {
                return false;
            }

            string normalizedLine = line.Trim();
            foreach (var cmd in sentCommands)
            {
                if (string.IsNullOrWhiteSpace(cmd))
                {
                    continue;
                }

                if (normalizedLine.Equals(cmd.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
