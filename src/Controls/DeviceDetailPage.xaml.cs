/*
 * Shows one serial-connected device in a WPF view. On load it hides the command buttons that the
 * UI config disables, then sends the ICCID, SERVER, STATUS and PARAM queries in turn, parses each
 * text reply into a small display object and exposes the results as bindable properties. Queries
 * and the fuel and reboot commands go only through the port held by SerialPortManager, and only
 * when that port's name matches this page's PortInfo. Each exchange runs on a worker thread
 * through Task.Run, and its result is applied back on the UI thread. A two-step first-run guide
 * points at the two refresh buttons and saves its completion in AppRootSettings. Reported PARAM
 * values are also copied onto the shared PortInfo.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Ports;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Media;
using LanmeLia.Helpers;
using LanmeLia.Models;
using LanmeLia.Services;

namespace LanmeLia.Controls
{
    /// <summary>
    /// Device detail page with back button functionality
    /// </summary>
    public partial class DeviceDetailPage : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Guide position: ShowRefreshGuideIfNeeded sets 1 when the status popup is shown,
        /// RefreshGuideGotIt_Click sets 2 when the param popup is shown, and DismissRefreshGuide
        /// sets 0.
        /// </summary>
        private int _refreshGuideStep;
        /// <summary>
        /// The backing objects start with every field set to "Unknown", so the bindings show
        /// placeholders until the first query finishes.
        /// </summary>
        private DetailNetworkInfo _networkInfo = new DetailNetworkInfo();
        private DetailGprsInfo _gprsInfo = new DetailGprsInfo();
        private DetailStatusInfo _statusInfo = new DetailStatusInfo();
        private DetailParamInfo _paramInfo = new DetailParamInfo();
        /// <summary>
        /// Supplied by the host and invoked with a null check, so a null callback only skips the
        /// navigation step.
        /// </summary>
        private readonly Action _onBackClicked;

        /// <summary>
        /// The port this page was opened for. Its PortName must equal the globally open port's name
        /// before anything is sent, and ICCID and PARAM results are written back onto it.
        /// </summary>
        public SerialPortInfo PortInfo { get; }

        /// <summary>
        /// The nested info classes raise no change events of their own, so the page always assigns
        /// a new instance through these private setters; editing a field in place would not refresh
        /// the bindings.
        /// </summary>
        public DetailNetworkInfo NetworkInfo
        {
            get => _networkInfo;
            private set
            {
                _networkInfo = value;
                OnPropertyChanged(nameof(NetworkInfo));
            }
        }

        public DetailGprsInfo GPRSInfo
        {
            get => _gprsInfo;
            private set
            {
                _gprsInfo = value;
                OnPropertyChanged(nameof(GPRSInfo));
            }
        }

        public DetailStatusInfo StatusInfo
        {
            get => _statusInfo;
            private set
            {
                _statusInfo = value;
                OnPropertyChanged(nameof(StatusInfo));
            }
        }

        public DetailParamInfo ParamInfo
        {
            get => _paramInfo;
            private set
            {
                _paramInfo = value;
                OnPropertyChanged(nameof(ParamInfo));
            }
        }

        /// <summary>
        /// Create a device detail page
        /// </summary>
        /// <param name="portInfo">Port information</param>
        /// <param name="onBackClicked">Callback for back button</param>
        public DeviceDetailPage(SerialPortInfo portInfo, Action onBackClicked)
        {
            // Setting DataContext to the page itself lets the XAML bind directly to NetworkInfo,
            // GPRSInfo, StatusInfo and ParamInfo.
            InitializeComponent();
            PortInfo = portInfo;
            _onBackClicked = onBackClicked;
            DataContext = this;
            // The queries wait for Loaded because Window.GetWindow returns null until the control
            // sits in a window, and the MainWindow is needed for logging and notifications.
            Loaded += DeviceDetailPage_Loaded;
        }

        /// <summary>
        /// Runs in a fixed order: button visibility first, then all four queries, and the guide
        /// only after they finish, so the guide appears over data that is already filled in.
        /// </summary>
        private async void DeviceDetailPage_Loaded(object sender, RoutedEventArgs e)
        {
            ApplyCommandCapabilities();
            await LoadDetailQueryDataAsync();
            ShowRefreshGuideIfNeeded();
        }

        private void ApplyCommandCapabilities()
        {
            ApplyButtonCapability(CutFuelButton, "CutFuel");
            ApplyButtonCapability(RestoreFuelButton, "RestoreFuel");
            ApplyButtonCapability(RebootDeviceButton, "RebootDevice");
        }

        /// <summary>
        /// A disabled capability collapses the button so it takes no layout space. The
        /// "DeviceDetailView" section name matches the one the click handlers check again.
        /// </summary>
        private static void ApplyButtonCapability(Button button, string capabilityKey)
        {
            if (button == null)
            {
                return;
            }

            var enabled = LanmeLia.Helpers.DeviceUIConfigHelper.IsCommandEnabled("DeviceDetailView", capabilityKey);
            button.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            // Leaving the page does not close the port, and the log line records that the port
            // stays open for the dashboard.
            _onBackClicked?.Invoke();
            var win = Window.GetWindow(this) as MainWindow;
            win?.AppendLog("Returned to Dashboard (Port: " + PortInfo.PortName + ", Kept Open)");
        }

        private void CutFuel_Click(object sender, RoutedEventArgs e)
        {
            // The capability is checked again at click time, so the command is not sent while the
            // config disables it, whatever caused the handler to run.
            if (!LanmeLia.Helpers.DeviceUIConfigHelper.IsCommandEnabled("DeviceDetailView", "CutFuel"))
            {
                return;
            }

            // The returned task is not awaited here. SendCommand reports its own errors and
            // re-enables the page in its finally block.
            SendCommand("RELAY,1#", "Fuel cut sent");
        }

        private void RestoreFuel_Click(object sender, RoutedEventArgs e)
        {
            if (!LanmeLia.Helpers.DeviceUIConfigHelper.IsCommandEnabled("DeviceDetailView", "RestoreFuel"))
            {
                return;
            }

            SendCommand("RELAY,0#", "Fuel restored sent");
        }

        private void RebootDevice_Click(object sender, RoutedEventArgs e)
        {
            if (!LanmeLia.Helpers.DeviceUIConfigHelper.IsCommandEnabled("DeviceDetailView", "RebootDevice"))
            {
                return;
            }

            SendCommand("RESET#", "Reboot sent");
        }

        /// <summary>
        /// Every error path goes through ShowError, which needs the MainWindow, so the method exits
        /// before doing anything when no window is found. A null response is shown as an empty
        /// string in the log and the notification.
        /// </summary>
        private async System.Threading.Tasks.Task SendCommand(string command, string successMsg)
        {
            var mainWindow = Window.GetWindow(this) as MainWindow;
            if (mainWindow == null)
            {
                return;
            }

            // The page is disabled while the command runs off the UI thread, so clicks can't queue
            // overlapping exchanges on the port.
            IsEnabled = false;
            try
            {
                // The page never opens a port itself; it reads whatever SerialPortManager
                // currently holds open.
                var globalPort = SerialPortManager.CurrentOpenPort;
                var globalPortInfo = SerialPortManager.CurrentPortInfo;
                if (globalPort == null || !globalPort.IsOpen)
                {
                    ShowError("No port is open", mainWindow);
                    return;
                }

                // Guards against sending to another device. For example, a page for COM3 while
                // COM5 is open reports "Current open port is COM5 (not COM3)" and sends nothing.
                if (globalPortInfo?.PortName != PortInfo.PortName)
                {
                    ShowError($"Current open port is {globalPortInfo?.PortName} (not {PortInfo.PortName})", mainWindow);
                    return;
                }

                // Commands are plain text ending in '#', so the shared port's encoding is set to
                // ASCII before every exchange.
                globalPort.Encoding = System.Text.Encoding.ASCII;
                var serialPortHelper = ResolveSerialPortHelper(mainWindow, globalPortInfo);
                if (serialPortHelper == null)
                {
                    ShowError("No serial command helper is available", mainWindow);
                    return;
                }

                // The blocking send-and-read runs on a worker thread. The await resumes on the WPF
                // dispatcher, so the AppendLog and ShowNotification calls that follow run on the
                // UI thread.
                var response = await Task.Run(() => serialPortHelper.SendAndGetResponse(globalPort, command));

                var fullMsg = $"{successMsg} | Port: {PortInfo.PortName} | Response: {response}";
                mainWindow.AppendLog(fullMsg);
                mainWindow.ShowNotification(successMsg + " (Response: " + response + ")");
            }
            catch (Exception ex)
            {
                ShowError("Command failed: " + ex.Message, mainWindow);
            }
            finally
            {
                // Also runs after the early returns inside the try block, so the page is
                // re-enabled on every path.
                IsEnabled = true;
            }
        }

        /// <summary>
        /// Adds an "Error: " prefix to the log entry and passes its own brush to ShowNotification
        /// instead of the default one.
        /// </summary>
        private void ShowError(string message, MainWindow mainWindow)
        {
            mainWindow.AppendLog("Error: " + message);
            mainWindow.ShowNotification(message, new SolidColorBrush(Color.FromRgb(220, 53, 69)));
        }

        /// <summary>
        /// The four queries are awaited one after another, so only one exchange uses the port at a
        /// time. The ICCID is stored only when the parse yields text, which keeps the previous
        /// value if the query fails. NetworkInfo is always replaced, so a failed SERVER query
        /// resets it to "Unknown".
        /// </summary>
        private async Task LoadDetailQueryDataAsync()
        {
            var iccidResponse = await SendQueryCommandAsync("ICCID#");
            var iccid = ParseIccidResponse(iccidResponse);
            if (!string.IsNullOrWhiteSpace(iccid))
            {
                PortInfo.Iccid = iccid;
            }

            var serverResponse = await SendQueryCommandAsync("SERVER#");
            NetworkInfo = ParseServerResponse(serverResponse);

            await RefreshStatusInfoAsync();
            await RefreshParamInfoAsync();
        }

        private async void RefreshStatusButton_Click(object sender, RoutedEventArgs e)
        {
            // Clicking a refresh button counts as finishing the guide, so the guide is closed and
            // marked complete before the query starts.
            DismissRefreshGuide();

            if (sender is Button button)
            {
                // The clicked button stays disabled until the query ends, which blocks repeat
                // clicks, and the finally block re-enables it even if the refresh throws.
                button.IsEnabled = false;
                try
                {
                    await RefreshStatusInfoAsync();
                }
                finally
                {
                    button.IsEnabled = true;
                }
            }
            else
            {
                await RefreshStatusInfoAsync();
            }
        }

        private async Task RefreshStatusInfoAsync()
        {
            // One STATUS reply feeds both panels. For example, a reply of "NW:strong" gives a
            // network level of "strong"; since no GPRS key is present, Gprs falls back to
            // "strong", and GPRSInfo becomes SignalStrength "Strong" and ConnectionStatus
            // "strong".
            var statusResponse = await SendQueryCommandAsync("STATUS#");
            var statusInfo = ParseStatusResponse(statusResponse);
            StatusInfo = statusInfo;
            GPRSInfo = new DetailGprsInfo
            {
                SignalStrength = NormalizeSignalStrengthText(statusInfo.NetworkSignalLevel),
                ConnectionStatus = statusInfo.Gprs
            };
        }

        /// <summary>
        /// Matches strong, medium and weak without regard to case and returns them capitalised; any
        /// other value is returned trimmed but otherwise unchanged, and a blank value becomes
        /// "Unknown". For example, " STRONG " becomes "Strong", while "-75dBm" stays "-75dBm".
        /// </summary>
        private static string NormalizeSignalStrengthText(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "Unknown";
            }

            var normalized = value.Trim();
            if (string.Equals(normalized, "strong", StringComparison.OrdinalIgnoreCase))
            {
                return "Strong";
            }

            if (string.Equals(normalized, "medium", StringComparison.OrdinalIgnoreCase))
            {
                return "Medium";
            }

            if (string.Equals(normalized, "weak", StringComparison.OrdinalIgnoreCase))
            {
                return "Weak";
            }

            return normalized;
        }

        private async void RefreshParamButton_Click(object sender, RoutedEventArgs e)
        {
            DismissRefreshGuide();

            if (sender is Button button)
            {
                button.IsEnabled = false;
                try
                {
                    await RefreshParamInfoAsync();
                }
                finally
                {
                    button.IsEnabled = true;
                }
            }
            else
            {
                await RefreshParamInfoAsync();
            }
        }

        private void ShowRefreshGuideIfNeeded()
        {
            // The saved flag suppresses the guide for good once any dismissal or completion has
            // been recorded.
            if (AppRootSettings.Instance.DetailPageRefreshGuideCompleted)
            {
                return;
            }

            // The guide always starts at step 1, with the overlay and the status popup visible and
            // the param popup closed.
            _refreshGuideStep = 1;
            RefreshGuideOverlay.Visibility = Visibility.Visible;
            StatusRefreshGuidePopup.IsOpen = true;
            ParamRefreshGuidePopup.IsOpen = false;
        }

        /// <summary>
        /// Ends the guide from any step and marks it complete. Clicking the overlay or a refresh
        /// button at step 1 therefore skips the param popup for good.
        /// </summary>
        private void DismissRefreshGuide()
        {
            _refreshGuideStep = 0;

            if (RefreshGuideOverlay.Visibility == Visibility.Visible)
            {
                RefreshGuideOverlay.Visibility = Visibility.Collapsed;
            }

            if (StatusRefreshGuidePopup.IsOpen)
            {
                StatusRefreshGuidePopup.IsOpen = false;
            }

            if (ParamRefreshGuidePopup.IsOpen)
            {
                ParamRefreshGuidePopup.IsOpen = false;
            }

            CompleteRefreshGuide();
        }

        private void RefreshGuideGotIt_Click(object sender, RoutedEventArgs e)
        {
            // The "status" tag or step 1 moves the guide on to the param popup. Any other case,
            // such as the param popup's button at step 2, closes the guide and records it as
            // complete.
            var tag = (sender as FrameworkElement)?.Tag?.ToString();
            if (tag == "status" || _refreshGuideStep == 1)
            {
                _refreshGuideStep = 2;
                StatusRefreshGuidePopup.IsOpen = false;
                ParamRefreshGuidePopup.IsOpen = true;
                RefreshGuideOverlay.Visibility = Visibility.Visible;
                return;
            }

            DismissRefreshGuide();
        }

        private void RefreshGuideOverlay_MouseDown(object sender, MouseButtonEventArgs e)
        {
            DismissRefreshGuide();
        }

        /// <summary>
        /// The early return on the saved flag means a repeated dismissal does not write the
        /// settings file again. The flag is set in memory before the save, so if the save throws,
        /// the guide still stays hidden for the rest of this session.
        /// </summary>
        private static void CompleteRefreshGuide()
        {
            try
            {
                if (AppRootSettings.Instance.DetailPageRefreshGuideCompleted)
                {
                    return;
                }

                AppRootSettings.Instance.DetailPageRefreshGuideCompleted = true;
                AppRootSettings.Instance.SaveToJson(AppRootSettings.SettingsFilePath);
            }
            catch
            {
                // Ignore persistence errors for the guide flag.
            }
        }

        /// <summary>
        /// Replaces ParamInfo as a whole, then copies eight of its fields onto PortInfo. Sos,
        /// Center and Calib are shown on this page only.
        /// </summary>
        private async Task RefreshParamInfoAsync()
        {
            var paramResponse = await SendQueryCommandAsync("PARAM#");
            var paramInfo = ParseParamResponse(paramResponse);
            ParamInfo = paramInfo;

            // Only reported values are copied onto the shared port info, so a failed query never
            // clears what the dashboard already shows; a blank or "Unknown" field is not copied.
            static bool Reported(string value) => !string.IsNullOrWhiteSpace(value) && value != "Unknown";
            if (Reported(paramInfo.Imei))
            {
                PortInfo.Imei = paramInfo.Imei;
            }

            if (Reported(paramInfo.Imsi))
            {
                PortInfo.Imsi = paramInfo.Imsi;
            }

            if (Reported(paramInfo.Timer))
            {
                PortInfo.Timer = paramInfo.Timer;
            }

            if (Reported(paramInfo.Sends))
            {
                PortInfo.Sends = paramInfo.Sends;
            }

            if (Reported(paramInfo.Hbt))
            {
                PortInfo.Hbt = paramInfo.Hbt;
            }

            if (Reported(paramInfo.SensorSet))
            {
                PortInfo.SensorSet = paramInfo.SensorSet;
            }

            if (Reported(paramInfo.DefenseTime))
            {
                PortInfo.DefenseTime = paramInfo.DefenseTime;
            }

            if (Reported(paramInfo.TimeZone))
            {
                PortInfo.TimeZone = paramInfo.TimeZone;
            }
        }

        /// <summary>
        /// Never passes an error to its callers: no port, the wrong port, no helper, an exception
        /// or a null reply each return an empty string, which the parsers turn into all-"Unknown"
        /// objects. Unlike SendCommand, it still runs without a MainWindow and only skips the
        /// logging.
        /// </summary>
        private async Task<string> SendQueryCommandAsync(string command)
        {
            var mainWindow = Window.GetWindow(this) as MainWindow;
            try
            {
                var globalPort = SerialPortManager.CurrentOpenPort;
                var globalPortInfo = SerialPortManager.CurrentPortInfo;
                if (globalPort == null || !globalPort.IsOpen)
                {
                    mainWindow?.AppendLog($"[Detail][Query] {command} skipped: no open port");
                    return string.Empty;
                }

                if (globalPortInfo?.PortName != PortInfo.PortName)
                {
                    mainWindow?.AppendLog($"[Detail][Query] {command} skipped: current port is {globalPortInfo?.PortName}, expected {PortInfo.PortName}");
                    return string.Empty;
                }

                globalPort.Encoding = System.Text.Encoding.ASCII;
                var serialPortHelper = ResolveSerialPortHelper(mainWindow, globalPortInfo);
                if (serialPortHelper == null)
                {
                    mainWindow?.AppendLog($"[Detail][Query] {command} skipped: no serial helper");
                    return string.Empty;
                }

                var response = await Task.Run(() => serialPortHelper.SendAndGetResponse(globalPort, command));
                mainWindow?.AppendLog($"[Detail][Query] {command} => {response}");
                return response ?? string.Empty;
            }
            catch (Exception ex)
            {
                mainWindow?.AppendLog($"[Detail][Query] {command} failed: {ex.Message}");
                return string.Empty;
            }
        }

        /// <summary>
        /// Looks for a helper in order: first a reader registered in MainWindow under the open
        /// port's IMEI and name, then SerialPortManager's current helper. Failing both, it builds a
        /// new helper from a version string taken from the global port info, then from PortInfo,
        /// and finally the literal "Unknown". The last step always constructs one.
        /// </summary>
        private SerialPortHelper? ResolveSerialPortHelper(MainWindow? mainWindow, SerialPortInfo? globalPortInfo)
        {
            SerialPortHelper? serialPortHelper = null;

            if (mainWindow != null)
            {
                mainWindow.TryGetSerialPortReader(globalPortInfo?.Imei, globalPortInfo?.PortName, out serialPortHelper);
            }

            if (serialPortHelper == null)
            {
                serialPortHelper = SerialPortManager.CurrentSerialPortHelper;
            }

            if (serialPortHelper != null)
            {
                return serialPortHelper;
            }

            var version = globalPortInfo?.Version;
            if (string.IsNullOrWhiteSpace(version))
            {
                version = PortInfo?.Version;
            }

            if (string.IsNullOrWhiteSpace(version))
            {
                version = "Unknown";
            }

            return new SerialPortHelper(version);
        }

        /// <summary>
        /// Prefers an explicit "ICCID:" or "ICCID=" key, whose value runs up to ';', ',', '#' or a
        /// line break. For example, "ICCID=12345678901234567890;" yields "12345678901234567890".
        /// Failing that, it takes the first standalone run of 10 to 22 digits anywhere in the
        /// reply.
        /// </summary>
        private static string ParseIccidResponse(string response)
        {
            if (string.IsNullOrWhiteSpace(response))
            {
                return string.Empty;
            }

            var keyMatch = Regex.Match(response, @"ICCID\s*[:=]\s*([^;,\r\n#]+)", RegexOptions.IgnoreCase);
            if (keyMatch.Success)
            {
                return keyMatch.Groups[1].Value.Trim();
            }

            var digitsMatch = Regex.Match(response, @"\b\d{10,22}\b");
            return digitsMatch.Success ? digitsMatch.Value.Trim() : string.Empty;
        }

        /// <summary>
        /// Accepts "SERVER:&lt;n&gt;,&lt;host&gt;,&lt;port&gt;" and, as a second form,
        /// "SERVER,&lt;n&gt;,&lt;host&gt;,&lt;port&gt;". The leading number is matched but
        /// discarded. For example, "SERVER:0,abc,9000#" gives ServerIP "abc" and ServerPort "9000";
        /// a reply matching neither form leaves both fields "Unknown".
        /// </summary>
        private static DetailNetworkInfo ParseServerResponse(string response)
        {
            if (string.IsNullOrWhiteSpace(response))
            {
                return new DetailNetworkInfo();
            }

            var match = Regex.Match(
                response,
                @"SERVER\s*:\s*\d+\s*,\s*([^,;#\r\n]+)\s*,\s*(\d+)",
                RegexOptions.IgnoreCase);
            if (match.Success)
            {
                return new DetailNetworkInfo
                {
                    ServerIP = match.Groups[1].Value.Trim(),
                    ServerPort = match.Groups[2].Value.Trim()
                };
            }

            var fallbackMatch = Regex.Match(
                response,
                @"SERVER\s*,\s*\d+\s*,\s*([^,;#\r\n]+)\s*,\s*(\d+)",
                RegexOptions.IgnoreCase);
            if (fallbackMatch.Success)
            {
                return new DetailNetworkInfo
                {
                    ServerIP = fallbackMatch.Groups[1].Value.Trim(),
                    ServerPort = fallbackMatch.Groups[2].Value.Trim()
                };
            }

            return new DetailNetworkInfo();
        }

        private static DetailStatusInfo ParseStatusResponse(string response)
        {
            if (string.IsNullOrWhiteSpace(response))
            {
                return new DetailStatusInfo();
            }

            // Each display value is looked up under several alias keys in the order given, after
            // the keys are normalised by ParseStatusFields.
            var fields = ParseStatusFields(response);

            var charging = GetStatusValue(fields, "CHARGING");
            var gprs = GetStatusValue(fields, "GPRSSTATE", "GPRS");
            var networkSignalLevel = GetStatusValue(fields, "NWSIGNALLEVEL", "NWSIGNAL", "NETWORKSIGNAL", "NW");
            var pppState = GetStatusValue(fields, "PPPSTATE", "PPP");
            var gps = GetStatusValue(fields, "GPS");
            var bdUsedInFix = GetStatusValue(fields, "BDUSEDINFIX");
            var acc = GetStatusValue(fields, "ACCSTATE", "ACC");
            var defense = GetStatusValue(fields, "DEFENSESTATE", "DEFENSE");

            // A bare "CHARGING" block with no value is read as "ON".
            if (string.IsNullOrWhiteSpace(charging) && fields.ContainsKey("CHARGING"))
            {
                charging = "ON";
            }

            // When no GPRS field is reported, the network signal level stands in for the GPRS
            // connection status.
            if (string.IsNullOrWhiteSpace(gprs) && !string.IsNullOrWhiteSpace(networkSignalLevel))
            {
                gprs = networkSignalLevel;
            }

            var gpsFixState = "Unknown";
            var gpsSvsUsedInFix = "Unknown";
            var gpsSignal = "Unknown";
            // The GPS value is a comma list. For example, "Fixed, SVS Used in fix: 5, Signal:
            // 30,28" gives fix state "Fixed", satellite count "5" and signal "Signal:30,28"; the
            // signal pattern takes everything to the end, so commas inside it are kept.
            if (!string.IsNullOrWhiteSpace(gps))
            {
                var fixStateMatch = Regex.Match(gps, @"^\s*([^,;]+)", RegexOptions.IgnoreCase);
                if (fixStateMatch.Success)
                {
                    gpsFixState = fixStateMatch.Groups[1].Value.Trim();
                }

                var svsMatch = Regex.Match(gps, @"SVS\s*Used\s*in\s*fix\s*:\s*([^,;]+)", RegexOptions.IgnoreCase);
                if (svsMatch.Success)
                {
                    gpsSvsUsedInFix = svsMatch.Groups[1].Value.Trim();
                }

                var signalMatch = Regex.Match(gps, @"(?:GPS\s*)?Signal(?:\s*Level)?\s*:\s*(.+)$", RegexOptions.IgnoreCase);
                if (signalMatch.Success)
                {
                    gpsSignal = "Signal:" + signalMatch.Groups[1].Value.Trim();
                }
            }

            var bdSvsUsedInFix = "Unknown";
            var bdSignal = "Unknown";
            // In the BD value, the first comma-separated token is the satellite count and any
            // "Signal:" part runs to the end. Missing parts stay "Unknown".
            if (!string.IsNullOrWhiteSpace(bdUsedInFix))
            {
                var svsMatch = Regex.Match(bdUsedInFix, @"^\s*([^,;]+)", RegexOptions.IgnoreCase);
                if (svsMatch.Success)
                {
                    bdSvsUsedInFix = svsMatch.Groups[1].Value.Trim();
                }

                var signalMatch = Regex.Match(bdUsedInFix, @"Signal\s*:\s*(.+)$", RegexOptions.IgnoreCase);
                if (signalMatch.Success)
                {
                    bdSignal = "Signal:" + signalMatch.Groups[1].Value.Trim();
                }
            }

            // Every blank result becomes "Unknown", which is the same sentinel
            // RefreshParamInfoAsync's Reported check and the default-constructed objects use.
            return new DetailStatusInfo
            {
                Charging = string.IsNullOrWhiteSpace(charging) ? "Unknown" : charging,
                Gprs = string.IsNullOrWhiteSpace(gprs) ? "Unknown" : gprs,
                NetworkSignalLevel = string.IsNullOrWhiteSpace(networkSignalLevel) ? "Unknown" : networkSignalLevel,
                PppState = string.IsNullOrWhiteSpace(pppState) ? "Unknown" : pppState,
                GpsFixState = gpsFixState,
                GpsSvsUsedInFix = gpsSvsUsedInFix,
                GpsSignal = gpsSignal,
                BdSvsUsedInFix = bdSvsUsedInFix,
                BdSignal = bdSignal,
                Acc = string.IsNullOrWhiteSpace(acc) ? "Unknown" : acc,
                Defense = string.IsNullOrWhiteSpace(defense) ? "Unknown" : defense
            };
        }

        /// <summary>
        /// Splits the reply on ';' and each block at its first ':'. For example, "GPRS State: ON"
        /// becomes key "GPRSSTATE" with value "ON". A block with no colon, or with one at the very
        /// start, is stored as a key with an empty value. Keys are compared without regard to case,
        /// and a later duplicate overwrites an earlier one.
        /// </summary>
        private static Dictionary<string, string> ParseStatusFields(string response)
        {
            var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(response))
            {
                return fields;
            }

            var statusBlocks = response.Split(';', StringSplitOptions.RemoveEmptyEntries);
            foreach (var block in statusBlocks)
            {
                var segment = block.Trim();
                if (string.IsNullOrWhiteSpace(segment))
                {
                    continue;
                }

                var colonIndex = segment.IndexOf(':');
                if (colonIndex > 0)
                {
                    var key = NormalizeStatusKey(segment.Substring(0, colonIndex));
                    var value = segment.Substring(colonIndex + 1).Trim();
                    if (!string.IsNullOrWhiteSpace(key))
                    {
                        fields[key] = value;
                    }
                    continue;
                }

                var singleKey = NormalizeStatusKey(segment);
                if (!string.IsNullOrWhiteSpace(singleKey))
                {
                    fields[singleKey] = string.Empty;
                }
            }

            return fields;
        }

        /// <summary>
        /// Returns the value of the first alias key that is present. A key that is present with an
        /// empty value still ends the search, and the method returns "" when no alias matches.
        /// </summary>
        private static string GetStatusValue(Dictionary<string, string> fields, params string[] keys)
        {
            foreach (var key in keys)
            {
                if (fields.TryGetValue(key, out var value))
                {
                    return value;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Removes spaces and underscores and upper-cases the rest, so "nw signal_level" becomes
        /// "NWSIGNALLEVEL".
        /// </summary>
        private static string NormalizeStatusKey(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return string.Empty;
            }

            var normalized = Regex.Replace(key.Trim(), @"[\s_]+", string.Empty);
            return normalized.ToUpperInvariant();
        }

        /// <summary>
        /// Regex.Escape turns a space into "\ ", which is replaced with "\s+", so "Defense Time"
        /// also matches "defense   time=30". The value runs up to ';', ',', '#' or a line break,
        /// and the first field name that matches wins.
        /// </summary>
        private static string ExtractFieldValue(string response, params string[] fieldNames)
        {
            foreach (var fieldName in fieldNames)
            {
                var pattern = new Regex(
                    Regex.Escape(fieldName).Replace("\\ ", "\\s+") + @"\s*[:=]\s*([^;,\r\n#]+)",
                    RegexOptions.IgnoreCase);
                var match = pattern.Match(response);
                if (match.Success)
                {
                    return match.Groups[1].Value.Trim();
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Unlike ExtractFieldValue, this accepts only ':' and reads up to the next ';', so commas
        /// inside the block are kept.
        /// </summary>
        private static string ExtractStatusBlock(string response, string fieldName)
        {
            if (string.IsNullOrWhiteSpace(response) || string.IsNullOrWhiteSpace(fieldName))
            {
                return string.Empty;
            }

            var pattern = new Regex(
                Regex.Escape(fieldName).Replace("\\ ", "\\s+") + @"\s*:\s*([^;]+)",
                RegexOptions.IgnoreCase);
            var match = pattern.Match(response);
            return match.Success ? match.Groups[1].Value.Trim() : string.Empty;
        }

        /// <summary>
        /// Unlike the STATUS parser, this drops blocks that have no colon and ignores unknown keys.
        /// Fields not found stay "Unknown", and a repeated key keeps its last value. For example,
        /// "IMEI:123;TIME_ZONE:+0" sets Imei "123" and TimeZone "+0".
        /// </summary>
        private static DetailParamInfo ParseParamResponse(string response)
        {
            if (string.IsNullOrWhiteSpace(response))
            {
                return new DetailParamInfo();
            }

            var info = new DetailParamInfo();
            var paramBlocks = response.Split(';', StringSplitOptions.RemoveEmptyEntries);

            foreach (var block in paramBlocks)
            {
                var segment = block.Trim();
                if (string.IsNullOrWhiteSpace(segment))
                {
                    continue;
                }

                var colonIndex = segment.IndexOf(':');
                if (colonIndex <= 0)
                {
                    continue;
                }

                var key = segment.Substring(0, colonIndex).Trim();
                var value = segment.Substring(colonIndex + 1).Trim();
                if (string.IsNullOrWhiteSpace(key))
                {
                    continue;
                }

                switch (NormalizeParamKey(key))
                {
                    case "IMEI":
                        info.Imei = value;
                        break;
                    case "IMSI":
                        info.Imsi = value;
                        break;
                    case "TIMER":
                        info.Timer = value;
                        break;
                    case "SENDS":
                        info.Sends = value;
                        break;
                    case "HBT":
                        info.Hbt = value;
                        break;
                    case "SOS":
                        info.Sos = value;
                        break;
                    case "CENTER":
                        info.Center = value;
                        break;
                    case "SENSORSET":
                        info.SensorSet = value;
                        break;
                    case "DEFENSETIME":
                        info.DefenseTime = value;
                        break;
                    case "TIMEZONE":
                        info.TimeZone = value;
                        break;
                    case "CALIB":
                        info.Calib = value;
                        break;
                }
            }

            return info;
        }

        /// <summary>
        /// Uses the same normalisation as NormalizeStatusKey but has no blank check, since
        /// ParseParamResponse already skips blank keys.
        /// </summary>
        private static string NormalizeParamKey(string key)
        {
            return Regex.Replace(key, @"[\s_]+", string.Empty).ToUpperInvariant();
        }

        private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            // All callers pass nameof explicitly, so the CallerMemberName default is not relied on
            // here.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Network info in detail panel
        /// </summary>
        public class DetailNetworkInfo
        {
            /// <summary>
            /// "Unknown" is both the display placeholder and the value that ParseServerResponse
            /// leaves when it cannot match the reply.
            /// </summary>
            public string ServerIP { get; set; } = "Unknown";
            public string ServerPort { get; set; } = "Unknown";
        }

        /// <summary>
        /// GPRS info in detail panel
        /// </summary>
        public class DetailGprsInfo
        {
            /// <summary>
            /// Filled only from STATUS data in RefreshStatusInfoAsync, never from its own query.
            /// </summary>
            public string SignalStrength { get; set; } = "Unknown";
            public string ConnectionStatus { get; set; } = "Unknown";
        }

        /// <summary>
        /// Filled by ParseStatusResponse. GpsSignal and BdSignal carry a "Signal:" prefix whenever
        /// they are reported.
        /// </summary>
        public class DetailStatusInfo
        {
            public string Charging { get; set; } = "Unknown";
            public string Gprs { get; set; } = "Unknown";
            public string NetworkSignalLevel { get; set; } = "Unknown";
            public string PppState { get; set; } = "Unknown";
            public string GpsFixState { get; set; } = "Unknown";
            public string GpsSvsUsedInFix { get; set; } = "Unknown";
            public string GpsSignal { get; set; } = "Unknown";
            public string BdSvsUsedInFix { get; set; } = "Unknown";
            public string BdSignal { get; set; } = "Unknown";
            public string Acc { get; set; } = "Unknown";
            public string Defense { get; set; } = "Unknown";
        }

        /// <summary>
        /// Each field maps to one normalised PARAM key. Only the fields that are not left "Unknown"
        /// or blank are copied onto PortInfo.
        /// </summary>
        public class DetailParamInfo
        {
            public string Imei { get; set; } = "Unknown";
            public string Imsi { get; set; } = "Unknown";
            public string Timer { get; set; } = "Unknown";
            public string Sends { get; set; } = "Unknown";
            public string Hbt { get; set; } = "Unknown";
            public string Sos { get; set; } = "Unknown";
            public string Center { get; set; } = "Unknown";
            public string SensorSet { get; set; } = "Unknown";
            public string DefenseTime { get; set; } = "Unknown";
            public string TimeZone { get; set; } = "Unknown";
            public string Calib { get; set; } = "Unknown";
        }
    }
}
