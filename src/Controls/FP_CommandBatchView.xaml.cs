/*
 * Builds a list of device setup commands from the application-wide settings, keeping only the
 * groups and commands the current device configuration shows, and puts it one per line in a text
 * box. Start Scan then finds matching serial ports, reads each device's IMEI over that port, and
 * sends every text-box line to every device in parallel, one task per port, logging each reply to
 * SQLite. For a port, GetDeviceIDAsync must run before SendCommandsAsync, because sending reads
 * the IMEI map and reuses the SerialPort that step opened. Per-port state lives in concurrent
 * dictionaries keyed by port name, and every grid change is marshalled through the Dispatcher. A
 * History tab loads logged rows for one date, and Export writes all logged rows to an .xlsx file
 * and opens it.
 */
using Microsoft.Win32;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using LanmeLia.Helpers;
using LanmeLia.Models;
using LanmeLia.Utilities;
using LanmeLia.Services;

namespace LanmeLia.Controls
{
    public partial class FP_CommandBatchView : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Plain auto-properties that raise no change notification, so XAML bindings read them
        /// once. StartScanButtonText is the only one changed at runtime, and each change is
        /// followed by an explicit OnPropertyChanged call.
        /// </summary>
        public string BatchCommandHeader { get; set; } = "Batch Command";
        public string ResultHeader { get; set; } = "Result";
        public string CurrentProgressHeader { get; set; } = "Current Progress";
        public string HistoryHeader { get; set; } = "History";
        public string StartScanButtonText { get; set; } = "Start Scan";
        public string ExportButtonText { get; set; } = "Export";

        public string QueryDateHeader { get; set; } = "Query Date:";
        public string QueryButtonText { get; set; } = "Query";
        public string ComPortHeader { get; set; } = "COM Port";
        public string DeviceDescHeader { get; set; } = "Device Description";
        public string ImeiHeader { get; set; } = "IMEI";
        public string ProgressHeader { get; set; } = "Progress";
        public string ScanTimeHeader { get; set; } = "Scan Time";
        public string IdHeader { get; set; } = "Id";
        public string CommandHeader { get; set; } = "Command";
        public string ResponseHeader { get; set; } = "Response";
        public string StatusHeader { get; set; } = "Status";
        public string TimeHeader { get; set; } = "Time";

        /// <summary>
        /// Guards the Start Scan click against starting a second scan. It is set on the UI thread
        /// when a scan starts and cleared on the UI thread after the scan task finishes.
        /// </summary>
        private bool _isScanning = false;
        private CancellationTokenSource? _scanCts;
        /// <summary>
        /// Rows of the COM grid, one per discovered port. It is only touched on the UI thread,
        /// directly in the click handler or through Dispatcher calls from worker tasks.
        /// InitDataCollections replaces this instance before the grid binds to it.
        /// </summary>
        private ObservableCollection<ComPortModel> _comPortCollection = new ObservableCollection<ComPortModel>();
        private ObservableCollection<HistoryLogModel> _historyLogCollection = new ObservableCollection<HistoryLogModel>();
        private System.Timers.Timer? _scanTimer;
        /// <summary>
        /// A null value marks the timers as disposed, which is what the Loaded handler checks
        /// before recreating them.
        /// </summary>
        private System.Timers.Timer? _statusTimer = null;
        /// <summary>
        /// Maps a port name to its IMEI or to a "Failed: ..." text. GetDeviceIDAsync writes it and
        /// SendCommandsAsync reads it, from parallel per-port tasks, hence the concurrent type.
        /// </summary>
        private ConcurrentDictionary<string, string> _comPortDeviceIdMap = new ConcurrentDictionary<string, string>();
        private System.Timers.Timer? _waitingAnimationTimer;
        /// <summary>
        /// Number of dots shown after the waiting text. It cycles through 1, 2, 3.
        /// </summary>
        private int _dotCount = 1;
        private string _waitingTextTemplate = "Processing";
        /// <summary>
        /// One serial port, lock and open flag per port name. Entries are created before the
        /// per-port tasks start, and the whole map is cleared at the start of each scan.
        /// </summary>
        private ConcurrentDictionary<string, ComPortResource> _comPortResources = new ConcurrentDictionary<string, ComPortResource>();
        private ConcurrentDictionary<string, bool> _isComPortThreadRunning = new ConcurrentDictionary<string, bool>();
        private const int SCAN_INTERVAL_MS = 3000;
        // key: ComPort value: description
        private Dictionary<string, string> _comPortDescriptionCache = new Dictionary<string, string>();


        /// <summary>
        /// Sets DataContext to itself so the header properties above resolve in XAML.
        /// InitDataCollections must run before the two binding calls, because each grid keeps
        /// whichever collection instance exists when ItemsSource is set.
        /// </summary>
        public FP_CommandBatchView()
        {
            InitializeComponent();
            this.DataContext = this;
            InitDataCollections();
            InitTimers();
            InitComDataGridViewBinding();
            InitHistoryDataGridViewBinding();
            // Sets the EPPlus non-commercial license before any ExcelPackage is created in
            // ExportToExcel.
            new EPPlusLicense().SetNonCommercialPersonal("Example User");
            // Stores the main window if it is a MainWindow; otherwise _mainWindow stays null and
            // ShowStatus does nothing.
            BindMainMenuContainer();

            this.Loaded += (s, e) =>
            {
                // Unloading disposes the timers, so a view loaded again creates them anew.
                if (_statusTimer == null) InitTimers();
                // Regenerated on every load, so the text box reflects the current settings and any
                // hand edits made before the view was unloaded are replaced.
                var list = GenerateBatchCommands();
                uiTextBox1.Text = string.Join("\r\n", list);
            };
            // Unloading disposes the timers and cancels any scan token through CleanupTimers.
            this.Unloaded += FP_CommandBatchView_Unloaded;
        }

        public void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        private MainWindow _mainWindow;
        private bool _isMenuDisabled = false;

        /// <summary>
        /// Returns at once without a main window. Dispatcher.Invoke blocks a calling worker thread
        /// until the UI thread has switched the main window's controls, and _isMenuDisabled records
        /// the last requested state.
        /// </summary>
        private void DisableMainMenu(bool isDisable)
        {
            if (_mainWindow == null) return;

            // Must execute on UI thread, otherwise control operations will fail
            this.Dispatcher.Invoke(() =>
            {
                _isMenuDisabled = isDisable;
                if (isDisable)
                {
                    // Call the disable method of the main window
                    _mainWindow.DisableUIForConfigLoad();
                }
                else
                {
                    // Call the enable method of the main window
                    _mainWindow.EnableUIAfterConfigLoad();
                }
            });
        }
        private void BindMainMenuContainer()
        {
            _mainWindow = Application.Current.MainWindow as MainWindow;
        }

        /// <summary>
        /// Generate batch setup commands
        /// </summary>
        public List<string> GenerateBatchCommands()
        {
            // A group counts only when its whole view is visible and the group box itself is
            // visible in the current device configuration.
            bool IsGroupEnabled(string view, string group) =>
                IsViewAvailable(view) && DeviceUIConfigService.IsGroupBoxVisible(view, group);

            // The command generator is passed as a factory, so it runs only when the condition
            // holds and hidden groups never build commands.
            void AddIf(List<string> target, bool condition, Func<string> commandFactory)
            {
                if (!condition)
                {
                    return;
                }

                target.Add(commandFactory());
            }

            var cmdList = new List<string>();
            var root = AppRootSettings.Instance;

            // Without a device configuration the list is empty. The Loaded handler then clears the
            // text box, and each port later reports "No commands to send".
            if (DeviceUIConfigService.GetCurrentDeviceConfig() == null)
                return cmdList;

            // ==========================================================
            // Page 1：System Settings（Corresponding to SystemSettingsView.xaml）
            // ==========================================================
            var sysSetting = root.SystemView;

            // Each system-page command needs both the group to be enabled and its own command key
            // enabled for SystemView.
            AddIf(cmdList, IsGroupEnabled("SystemView", "Mileage Statistics") && IsCommandAvailable("SystemView", "MileageSet"),
                sysSetting.Mileage.GenerateMileageCommand);

            AddIf(cmdList, IsGroupEnabled("SystemView", "Virtual ACC Control") && IsCommandAvailable("SystemView", "VirtualAccSet"),
                sysSetting.VirtualAcc.GenerateVirtualAccCommand);

            // The adaptive and manual time-zone commands share one group but have separate command
            // keys, so either, both or neither may be emitted.
            AddIf(cmdList, IsGroupEnabled("SystemView", "Time & Time Zone") && IsCommandAvailable("SystemView", "TimeZoneAdaptiveSet"),
                sysSetting.TimeZone.GenerateAdaptiveCommand);
            AddIf(cmdList, IsGroupEnabled("SystemView", "Time & Time Zone") && IsCommandAvailable("SystemView", "TimeZoneManualSet"),
                sysSetting.TimeZone.GenerateManualTimeZoneCommand);

            AddIf(cmdList, IsGroupEnabled("SystemView", "Static Point Control") && IsCommandAvailable("SystemView", "StaticPointSet"),
                sysSetting.StaticPoint.GenerateStaticPointCommand);

            // 定位页的低功耗设置同步到系统页的低功耗设置, before the low-power command is built from them
            var daView = root.DataAcqView;
            // This writes into the shared settings object itself, so SystemView's LowPower values
            // change every time the list is generated, even when the low-power group is hidden.
            // The wake-up interval is copied only when low power is enabled, so disabling it keeps
            // the previous interval.
            systemView_Sync_To_LowPower();

            // Runs after the sync above, so the low-power command is built from the
            // data-acquisition page's values.
            AddIf(cmdList, IsGroupEnabled("SystemView", "Low Power Mode") && IsCommandAvailable("SystemView", "LowPowerSet"),
                sysSetting.LowPower.GenerateLowPowerCommand);


            // ==========================================================
            // Page 2：GPRS (Corresponds to GPRSSettingsView.xaml)
            // ==========================================================
            var gprsSetting = root.GprsView;
            // The server step can add several commands at once, hence AddRange instead of AddIf.
            if (IsGroupEnabled("GPRSSettingsView", "GPRS Configuration") && IsCommandAvailable("GPRSSettingsView", "ServerSet"))
            {
                cmdList.AddRange(gprsSetting.GenerateServerCommands());
            }

            AddIf(cmdList, IsGroupEnabled("GPRSSettingsView", "APN Configuration") && IsCommandAvailable("GPRSSettingsView", "ApnAdaptiveSet"),
                gprsSetting.APN.GenerateAdaptiveCommand);

            // The APN name command also needs a non-empty APN name.
            if (IsGroupEnabled("GPRSSettingsView", "APN Configuration") && IsCommandAvailable("GPRSSettingsView", "ApnNameSet") && !string.IsNullOrEmpty(gprsSetting.APN.ApnName))
            {
                cmdList.Add(gprsSetting.APN.GenerateApnNameCommand());
            }

            // The credential command needs all three APN fields to be non-empty. With a name but
            // no user name, only the name command above is emitted.
            if (IsGroupEnabled("GPRSSettingsView", "APN Configuration") && IsCommandAvailable("GPRSSettingsView", "ApnCredentialSet") &&
                !string.IsNullOrEmpty(gprsSetting.APN.ApnName) &&
                !string.IsNullOrEmpty(gprsSetting.APN.ApnUserName) &&
                !string.IsNullOrEmpty(gprsSetting.APN.ApnPassword))
            { 
                cmdList.Add(gprsSetting.APN.GenerateApnNameUserPwdCommand());
            }

            // ==========================================================
            // Page 3: SMS Center & Alarm (Corresponds to SMSSettingsView.xaml)
            // ==========================================================
            var smsSetting = root.SmsView;

            // The SOS delete command is placed before the add command in the list, so a device
            // receives the delete first.
            AddIf(cmdList, IsGroupEnabled("SMSSettingsView", "SOS Number Configuration") && IsCommandAvailable("SMSSettingsView", "SosDelete"),
                smsSetting.SosNumbers.GenerateDeleteCommand);

            if (IsGroupEnabled("SMSSettingsView", "SOS Number Configuration") && IsCommandAvailable("SMSSettingsView", "SosAdd"))
            {
                // As long as one of the three SOS numbers is configured, an Add SOS command is generated to contain all configured numbers.
                if (!string.IsNullOrEmpty(smsSetting.SosNumbers.Number1) ||
                    !string.IsNullOrEmpty(smsSetting.SosNumbers.Number2) ||
                    !string.IsNullOrEmpty(smsSetting.SosNumbers.Number3))
                {
                    cmdList.Add(smsSetting.SosNumbers.GenerateAddCommand());
                }
            }

            // Center-number delete commands likewise come before the add commands.
            if (IsGroupEnabled("SMSSettingsView", "Center Number & SMS Alarms") && IsCommandAvailable("SMSSettingsView", "CenterDelete"))
                cmdList.AddRange(smsSetting.CenterNumber.GenerateDeleteCommands());

            if (IsGroupEnabled("SMSSettingsView", "Center Number & SMS Alarms") && IsCommandAvailable("SMSSettingsView", "CenterAdd"))
            {
                // The add commands are capped by the group's MaxNumbers. For example, four
                // generated adds with MaxNumbers 2 keep the first two. A missing config, a null
                // value or 0 keeps all of them.
                var addCommands = smsSetting.CenterNumber.GenerateAddCommands();
                var maxCenterNumber = DeviceUIConfigService.GetCurrentDeviceConfig()?
                    .GetViewConfig("SMSSettingsView")?
                    .GetGroupBoxConfig("Center Number & SMS Alarms")?
                    .MaxNumbers;
                if (maxCenterNumber.HasValue && maxCenterNumber.Value > 0)
                    addCommands = addCommands.Take(maxCenterNumber.Value).ToList();
                cmdList.AddRange(addCommands);
            }

            AddIf(cmdList, IsGroupEnabled("SMSSettingsView", "Delay Defense Settings") && IsCommandAvailable("SMSSettingsView", "DelayDefenseSet"),
                smsSetting.DelayDefense.GenerateCommand);

            // The SMS server command is gated by the "Center Number & SMS Alarms" group and also
            // needs a non-empty domain or IP.
            if (IsGroupEnabled("SMSSettingsView", "Center Number & SMS Alarms") && IsCommandAvailable("SMSSettingsView", "SmsServerSet")
                && !string.IsNullOrEmpty(smsSetting.Server.DomainOrIp))
                cmdList.Add(smsSetting.Server.GenerateCommand());

            // ==========================================================
            // Page 4：报警设置（Corresponds to AlarmSettingView.xaml）
            // ==========================================================
            var alarmView = root.AlarmView;

            // Alarm commands are gated by group visibility alone, with no command-key check.
            AddIf(cmdList, IsGroupEnabled("AlarmSettingView", "Vibration Alarm"), alarmView.VibrationAlarm.GenerateCommand);
            AddIf(cmdList, IsGroupEnabled("AlarmSettingView", "SOS Button Alarm"), alarmView.SosAlarm.GenerateCommand);
            AddIf(cmdList, IsGroupEnabled("AlarmSettingView", "Power Off Alarm"), alarmView.PowerOffAlarm.GenerateCommand);
            AddIf(cmdList, IsGroupEnabled("AlarmSettingView", "Low Battery Alarm"), alarmView.LowBatteryAlarm.GenerateCommand);
            AddIf(cmdList, IsGroupEnabled("AlarmSettingView", "Over Speed Alarm"), alarmView.OverSpeedAlarm.GenerateCommand);
            // The acceleration and deceleration groups each call their own model's GenerateCommand
            // with the flag that selects the direction.
            AddIf(cmdList, IsGroupEnabled("AlarmSettingView", "Rapid Acceleration Alarm"), () => alarmView.AccelerationAlarm.GenerateCommand(isAcceleration: true));
            AddIf(cmdList, IsGroupEnabled("AlarmSettingView", "Rapid Deceleration Alarm"), () => alarmView.DecelerationAlarm.GenerateCommand(isAcceleration: false));
            AddIf(cmdList, IsGroupEnabled("AlarmSettingView", "Rush Turn Alarm"), alarmView.RushTurnAlarm.GenerateCommand);
            AddIf(cmdList, IsGroupEnabled("AlarmSettingView", "ACC Change Alarm"), alarmView.AccChangeAlarm.GenerateCommand);
            AddIf(cmdList, IsGroupEnabled("AlarmSettingView", "Collision Alarm"), alarmView.CollisionAlarm.GenerateCommand);
            AddIf(cmdList, IsGroupEnabled("AlarmSettingView", "Engine Idle Alarm"), alarmView.EngineIdleAlarm.GenerateCommand);
            AddIf(cmdList, IsGroupEnabled("AlarmSettingView", "Engine ON/OFF Alarm"), alarmView.EngineOnOffAlarm.GenerateCommand);
            AddIf(cmdList, IsGroupEnabled("AlarmSettingView", "External Power Alarm"), alarmView.ExternalPowerAlarm.GenerateCommand);
            AddIf(cmdList, IsGroupEnabled("AlarmSettingView", "Normalized Speed Alarm"), alarmView.NormalizedSpeedAlarm.GenerateCommand);

            // ==========================================================
            // Page 5: Data Acquisition (Corresponds to DataAcquisitionView.xaml)
            // ==========================================================
            AddIf(cmdList, IsGroupEnabled("DataAcquisitionView", "Positioning Frequency Configuration"), daView.GpsFrequency.GenerateCommand);
            AddIf(cmdList, IsGroupEnabled("DataAcquisitionView", "Corner Supplementary Transmission"), daView.CornerTransmission.GenerateCommand);
            AddIf(cmdList, IsGroupEnabled("DataAcquisitionView", "Heartbeat Frequency Configuration"), daView.Heartbeat.GenerateCommand);

            // VibrationGps produces two commands, each gated by its own group.
            AddIf(cmdList, IsGroupEnabled("DataAcquisitionView", "Vibration-Triggered Location"), daView.VibrationGps.GenerateSendsCommand);
            AddIf(cmdList, IsGroupEnabled("DataAcquisitionView", "Vibration Sensitivity"), daView.VibrationGps.GenerateSensorSetCommand);

            // A local function may be called before its declaration; it captures sysSetting and
            // daView from the enclosing method.
            void systemView_Sync_To_LowPower()
            {
                sysSetting.LowPower.IsEnabled = daView.LocationMode.LowPowerEnabled;
                if (daView.LocationMode.LowPowerEnabled)
                {
                    sysSetting.LowPower.WakeUpIntervalMin = daView.LocationMode.LowPowerWakeupMin;
                }
            }

            var customView = root.CustomCommandView;
            // Custom commands come last, so they are sent after every generated setting.
            if (IsGroupEnabled("CustomCommandView", "Custom Commands") && IsCommandAvailable("CustomCommandView", "CustomCommandSend"))
            {
                cmdList.AddRange(customView.GenerateCustomCommands());
            }

            // 去重并过滤掉空字符串
            return cmdList.Where(cmd => !string.IsNullOrEmpty(cmd)).Distinct().ToList();
        }

        // Initialize data collection
        private void InitDataCollections()
        {
            // Replaces the field initializers' instances. Any binding made before this call would
            // be left on the old collection.
            _comPortCollection = new ObservableCollection<ComPortModel>();
            _historyLogCollection = new ObservableCollection<HistoryLogModel>();
        }

        // Initialize timer
        private void InitTimers()
        {
            // The status timer is one-shot (AutoReset false): each Start fires Elapsed once, five
            // seconds later, and that hides the status label.
            _statusTimer = new System.Timers.Timer(5000);
            _statusTimer.AutoReset = false;
            _statusTimer.Elapsed += StatusTimer_Elapsed;

            // Print animation timer（0.5s）
            _waitingAnimationTimer = new System.Timers.Timer(500);
            // The animation timer repeats every 500 ms but stays disabled until a scan starts.
            // Elapsed runs on a thread-pool thread, so its handler goes through the Dispatcher.
            _waitingAnimationTimer.Elapsed += WaitingAnimationTimer_Elapsed;
            _waitingAnimationTimer.AutoReset = true;
            _waitingAnimationTimer.Enabled = false;
        }
        /// <summary>
        /// Unloaded can be followed by another Loaded on the same instance, which rebuilds the
        /// timers that CleanupTimers disposes here.
        /// </summary>
        private void FP_CommandBatchView_Unloaded(object sender, RoutedEventArgs e)
        {
            CleanupTimers();
        }

        /// <summary>
        /// Each timer has its handler detached before Dispose and its field set to null. The Loaded
        /// handler depends on that null to recreate the timers.
        /// </summary>
        private void CleanupTimers()
        {
            // The null-conditional operator skips the cancel when no token source exists.
            _scanCts?.Cancel();

            if (_scanTimer != null)
            {
                _scanTimer.Stop();
                _scanTimer.Dispose();
                _scanTimer = null;
            }

            if (_statusTimer != null)
            {
                _statusTimer.Stop();
                _statusTimer.Elapsed -= StatusTimer_Elapsed;
                _statusTimer.Dispose();
                _statusTimer = null;
            }

            if (_waitingAnimationTimer != null)
            {
                _waitingAnimationTimer.Stop();
                _waitingAnimationTimer.Elapsed -= WaitingAnimationTimer_Elapsed;
                _waitingAnimationTimer.Dispose();
                _waitingAnimationTimer = null;
            }
        }

        // Bind COM DataGrid
        private void InitComDataGridViewBinding()
        {
            comDataGridView.ItemsSource = _comPortCollection;
        }

        // Bind History DataGrid
        private void InitHistoryDataGridViewBinding()
        {
            historyDataGridView.ItemsSource = _historyLogCollection;
        }

        // Start scan
        private void UiButton1_Click(object sender, RoutedEventArgs e)
        {
            if (!_isScanning)
            {
                // The main window's batch flag is raised before the prompt and lowered on No, on
                // scan completion, or on scan failure.
                _mainWindow.IsBatchSettingInProgress = true;
                if(SerialPortManager.CurrentPortInfo != null)
                {
                    var result = MessageBox.Show("Current comPort is open, are you sure to close now?", "Warning", MessageBoxButton.YesNo);
                    if (result == MessageBoxResult.No)
                    {
                        _mainWindow.IsBatchSettingInProgress = false;
                        return;
                    }
                    else
                    {
                        SerialPortManager.CloseCurrentPort();
                    }
                }
                // Drops the rows, port resources, IMEI map and running flags left by the previous
                // scan, so each scan starts from an empty state.
                _comPortCollection.Clear();
                _comPortResources.Clear();
                _comPortDeviceIdMap.Clear();
                _isComPortThreadRunning.Clear();
                _isScanning = true;
                StartScanButtonText = "Scanning...";
                // The button stays disabled until the scan task finishes, which is what blocks a
                // second concurrent scan.
                uiButton1.IsEnabled = false;
                _waitingTextTemplate = "Processing";
                waitingLabel.Visibility = Visibility.Visible;
                _waitingAnimationTimer.Enabled = true;
                OnPropertyChanged(nameof(StartScanButtonText));


                // 异步执行扫描任务
                Task.Run(async () =>
                {
                    bool scanned = await SingleScanAllComPortsAsync(); // 已包含所有（含重试）逻辑
                    this.Dispatcher.Invoke(() =>
                    {
                        // This runs after every port has finished or failed, so "completed" does
                        // not mean every device succeeded; a failed scan keeps its error shown.
                        if (scanned) ShowStatus("Success", "Scan completed. Your device will restart.");
                        _isScanning = false;
                        _mainWindow.IsBatchSettingInProgress = false;
                        StartScanButtonText = "Start Scan";
                        OnPropertyChanged(nameof(StartScanButtonText));
                        uiButton1.IsEnabled = true;
                        waitingLabel.Visibility = Visibility.Hidden;
                    });
                });
            }
        }

        // Single full scan (only executed once)
        private async Task<bool> SingleScanAllComPortsAsync()
        {
            try
            { 
                // Phase 1: Synchronous COM + description
                _comPortDescriptionCache = FetchAllReplPortDescFromPnP();
                // The rows are added and the call is awaited before any port task starts.
                // UpdateComPortItem ignores ports that have no row, so later progress updates need
                // these rows to exist.
                await this.Dispatcher.InvokeAsync(() =>
                {
                    _comPortCollection.Clear();
                    foreach (var kvp in _comPortDescriptionCache)
                    {
                        string port = kvp.Key;
                        string scanTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        _comPortDescriptionCache.TryGetValue(port, out string description);

                        _comPortCollection.Add(new ComPortModel
                        {
                            ComPort = port,
                            DeviceDesc = description ?? "Unknown REPL Device",
                            DeviceID = "Loading...",
                            ProgressValue = 0,
                            ProgressText = "Pending...",
                            ScanTime = scanTime
                        });
                    }
                });

                // Phase 2: IMEI + command execution in parallel
                var tasks = new List<Task>();
                foreach (var kvp in _comPortDescriptionCache)
                {
                    string port = kvp.Key;
                    string description = kvp.Value;

                    // Each resource is created before its task starts, so every task finds its own
                    // SerialPort and lock in the map.
                    if (!_comPortResources.ContainsKey(port))
                    {
                        _comPortResources[port] = new ComPortResource();
                    }

                    // Each port gets its own task. Within a task the IMEI is read before sending
                    // starts, and exceptions are caught and shown per port so one failing port
                    // does not fault Task.WhenAll.
                    tasks.Add(Task.Run(async () =>
                    {
                        try
                        {
                            await GetDeviceIDAsync(port);
                            await SendCommandsAsync(port);
                        }
                        catch (Exception ex)
                        {
                            this.Dispatcher.Invoke(() =>
                            {
                                ShowStatus("Error", $"Port {port} operation failed: {ex.Message}");
                            });
                        }
                    }));
                }

                // Waits for every port task. Ports work in parallel, but each port's own steps
                // stay in order.
                await Task.WhenAll(tasks);
                this.Dispatcher.Invoke(() =>
                {
                    // The count is the number of ports found, not the number of devices that
                    // succeeded.
                    ShowStatus("Success", $"Scan completed. Found {_comPortDescriptionCache.Count} REPL ports.");
                });
                return true;
            }
            catch (Exception ex)
            {
                this.Dispatcher.Invoke(() =>
                {
                    ShowStatus("Error", $"Scan failed: {ex.Message}");
                    // On failure the taskbar flashes and the button is re-enabled here; the
                    // completion block in the click handler also resets it.
                    TaskbarHelper.FlashTaskbar(Application.Current.MainWindow, 5, 500); 
                    _mainWindow.IsBatchSettingInProgress = false;
                    uiButton1.IsEnabled = true;
                });
                return false;
            }
        }

        /// <summary>
        /// Returns port name to description for the ports whose PnP data matches the common REPL
        /// device patterns. An empty result gives an empty scan that still reports success.
        /// </summary>
        private Dictionary<string, string> FetchAllReplPortDescFromPnP()
        {
            // Unified call: Fetch peripherals containing JLink, CDC, and USB COM ports
				return SerialPortHelper.GetFilteredSerialPortDescriptions(
					SerialPortHelper.CommonReplDevicePatterns, null
				);
        }

        // Export to Excel
        private void UiButton2_Click(object sender, RoutedEventArgs e)
        {
            ExportToExcel();
        }
        // Query history data directly by date from database
        private void QueryButton_Click(object sender, RoutedEventArgs e)
        {
            if (_datePicker.SelectedDate == null)
            {
                ShowStatus("Error", "Please select query date");
                return;
            }

            DateTime queryDate = _datePicker.SelectedDate.Value.Date; // Only fetch the date part (ignore time)
            ShowStatus("Scanning", "Querying history...");

            // Execute query asynchronously (avoid blocking UI)
            Task.Run(() =>
            {
                // Directly call the method with date parameter: Query database for specified date data and sort in descending order by time
                DataTable filteredHistory = SQLiteHelper.QueryHistoryLogsByDate(queryDate);

                // Update UI (must be operated in the UI thread)
                this.Dispatcher.Invoke(() =>
                {
                    // The previous result is cleared first, so the grid shows only the chosen
                    // date. Command text is trimmed when loaded.
                    _historyLogCollection.Clear();
                    foreach (DataRow row in filteredHistory.Rows)
                    {
                        _historyLogCollection.Add(new HistoryLogModel
                        {
                            Id = Convert.ToInt32(row["Id"]),
                            ComPort = row["ComPort"].ToString(),
                            DeviceID = row["DeviceID"].ToString(),
                            Command = row["Command"].ToString().Trim(),
                            Response = row["Response"].ToString(),
                            Status = row["Status"].ToString(),
                            CreateTime = Convert.ToDateTime(row["CreateTime"])
                        });
                    }

                    // The label is hidden once the rows are in place.
                    HideStatus();
                });
            });
        }

        // Get device ID (IMEI) and store corresponding serial port instance
        private async Task GetDeviceIDAsync(string port)
        {
            // 1. Preparation: Get "full port description" and "initial IMEI status"
            _comPortDescriptionCache.TryGetValue(port, out string portDesc);
            // Stays at "Loading..." only until the try block either sets the real IMEI or the
            // catch sets the failure text.
            string imei = "Loading...";

            // 2. Update UI status (immediately notify user it's loading)
            UpdateComPortItem(port, imei);

            // 3. Retrieve or initialize communication resources (unique between COM port and device)
            if (!_comPortResources.TryGetValue(port, out ComPortResource comRes))
            {
                _comPortResources[port] = new ComPortResource();
                comRes = _comPortResources[port];
            }

            try
            {
                // 4. Configure serial port (only reconfigure when the port changes (such as switching between multiple COM ports))
                if (comRes.Serial.PortName != port)
                {
                    if (comRes.IsOpen)
                    {
                        comRes.Serial.Close();
                        comRes.IsOpen = false;
                    }
                    comRes.Serial.PortName = port;
                }

                // 5. Open serial port
                if (!comRes.IsOpen)
                {
                    comRes.Serial.Open();
                    comRes.IsOpen = true;
                }

                // The port description is passed so the helper can choose how to query the
                // version.
                string versionResponse = SerialPortHelper.TrySendAndGetVersionResponseByPortDesc(comRes.Serial, portDesc);

                string productName = "";
                // Captures the text after "VERSION:" up to the first CRLF or the end,
                // case-insensitively. For example "version:AB12\r\nOK" gives "AB12". Without a
                // match the product name stays empty and is still passed on.
                var productMatch = Regex.Match(
                    versionResponse,
                    @"VERSION:(.+?)(?=\r\n|$)",
                    RegexOptions.IgnoreCase
                );
                if (productMatch.Success)
                    productName = productMatch.Groups[1].Value.Trim();

                // 6. Extract device info (get IMEI)
                dynamic device = SerialPortHelper.getDeviceData(comRes.Serial, productName);
                imei = device.Imei; // Successfully obtained IMEI
                // SendCommandsAsync later looks up this reader by IMEI and port, so this step
                // decides which helper sends that device's commands.
                _mainWindow.SetSerialPortReaderByImei(imei, new SerialPortHelper(productName), port);
                // note：Keep the SerialPort instance open so the command sending step can reuse it
            }
            catch (Exception ex)
            {
                // 8. Abnormal handling: Record the cause of failure (such as device not connected, port occupied)
                imei = $"Failed: {ex.Message.Substring(0, Math.Min(ex.Message.Length, 30))}";
                 // Close the port regardless
                if (comRes.IsOpen)
                {
                    comRes.Serial.Close();
                    comRes.IsOpen = false;
                }
            }

            // 9. Store the IMEI in the dictionary (device unique identifier)
            _comPortDeviceIdMap[port] = imei;

            // 10. Update UI (Replace "Loading..." with actual IMEI without overwriting other columns)
            UpdateComPortItem(port, imei);
        }

        // Send batch of commands (synchronous, direct sending without IMEI verification, overwrite old data)
        private async Task SendCommandsAsync(string port)
        {
            // A port whose IMEI is still at a placeholder value, or whose retrieval failed, gets no
            // commands and is marked "Load Imei Failed".
            if (_comPortDeviceIdMap.ContainsKey(port))
            {
                if (_comPortDeviceIdMap[port] == "Loading..." || _comPortDeviceIdMap[port] == "Retrieving..." || _comPortDeviceIdMap[port].StartsWith("Failed: "))
                {
                    UpdateComPortItem(port, null, 0, "Load Imei Failed");
                    return;
                }
            }

            // A port with no map entry is reported the same way as a failed IMEI.
            string imei = _comPortDeviceIdMap.ContainsKey(port) ? _comPortDeviceIdMap[port] : "Unknown";

            if (!_comPortDeviceIdMap.ContainsKey(port) )
            {
                UpdateComPortItem(port, null, 0, "Load Imei Failed");
                return;
            }

            // ========== 第二步：获取指令 ==========
            string[] commands = this.Dispatcher.Invoke(() => uiTextBox1.Text).Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            if (commands.Length == 0)
            {
                // The port left open for sending is closed, so the next scan can open it again.
                if (_comPortResources.TryGetValue(port, out var idleRes) && idleRes.IsOpen) { idleRes.Serial.Close(); idleRes.IsOpen = false; }
                UpdateComPortItem(port, null, 0, "No commands to send");
                return;
            }

            // ========== 关键：复用已建立的串口实例（而非新建） ==========
            if (!_comPortResources.TryGetValue(port, out ComPortResource comRes))
            {
                UpdateComPortItem(port, null, 0, "Resource not initialized");
                return;
            }

            try
            {
                // Initialization status
                UpdateComPortItem(port, progressValue: 0, progressText: "Starting command send...");

                // Open comm port
                if (!comRes.IsOpen)
                {
                    if (comRes.Serial.PortName != port)
                    {
                        comRes.Serial.PortName = port;
                    }
                    comRes.Serial.Open();
                    comRes.IsOpen = true;
                    UpdateComPortItem(port, progressValue: 0, progressText: "COM comPort opened");
                }

                // Batch Send Commands
                for (int i = 0; i < commands.Length; i++)
                {
                    string cmd = commands[i].Trim();
                    // Rounded percentage after this command. For 3 commands that gives 33, 67 and
                    // 100 (33.33, 66.67, 100.0). Progress is shown before the send, so it names
                    // the command now in flight.
                    int progress = (int)Math.Round((i + 1) * 100.0 / commands.Length, 0);
                    string progressText = $"Sending {i + 1}/{commands.Length}";

                    // Update Progress
                    UpdateComPortItem(port, progressValue: progress, progressText: progressText);

                    // ========== Lock to ensure one command per thread ==========
                    string rawResponse = null;
                    string cmdStatus = "Failed(Error)";
      
                    // The per-port lock makes sure only one thread at a time writes to and reads
                    // from this SerialPort.
                    lock (comRes.LockObj)
                    {
                        
                        try
                        {
                            // Sending commands using the reader registered for this device
                            _mainWindow.TryGetSerialPortReader(imei, port, out var helper);
                            rawResponse = helper.SendAndGetResponse(comRes.Serial, cmd) ?? string.Empty;

                            // Update Status; no reply (a read timeout) or an error reply is a failure
                            cmdStatus = rawResponse.Length == 0 || rawResponse.Contains("Timeout", StringComparison.OrdinalIgnoreCase)
                                || rawResponse.Contains("ERROR", StringComparison.OrdinalIgnoreCase) || rawResponse.StartsWith("UNKNOWN CMD", StringComparison.OrdinalIgnoreCase)
                                ? "Failed"
                                : "Success";
                        }
                        catch (TimeoutException)
                        {
                            rawResponse = "Timeout(5s)";
                            cmdStatus = "Failed";
                        }
                        catch (Exception ex)
                        {
                            rawResponse = $"Error: {ex.Message}";
                            cmdStatus = "Failed";
                        }
                        finally
                        {
                            // Unique logging
                            SQLiteHelper.InsertLog(port, cmd, rawResponse, cmdStatus, imei);
                        }
                    }
                }

                // Final progress update
                UpdateComPortItem(port, progressValue: 100, progressText: "Finish");

                // ========== Close comm port ==========
                if (comRes.IsOpen)
                {
                    comRes.Serial.Close();
                    comRes.IsOpen = false;
                }

            }
            catch (Exception ex)
            {
                // Port level exception handling
                if (comRes.IsOpen)
                {
                    comRes.Serial.Close();
                    comRes.IsOpen = false;
                }
                UpdateComPortItem(port, progressValue: 0, progressText: $"COM error: {ex.Message}");
            }
        }

        // Modify the "update specified COM row" method: 
        // Automatically skip "Loading..." status and display IMEI directly when receiving IMEI
        #region public UI update
        private void UpdateComPortItem(string comPort, string deviceID = null, int? progressValue = null, string progressText = null)
        {
            this.Dispatcher.Invoke(() =>
            {
                var item = _comPortCollection.FirstOrDefault(x => x.ComPort == comPort);
                if (item != null)
                {
                    // Update each field separately (only update if not empty, avoid overwriting)
                    if (deviceID != null) item.DeviceID = deviceID;
                    if (progressValue.HasValue) item.ProgressValue = progressValue.Value;
                    if (progressText != null) item.ProgressText = progressText;
                }
            });
        }

        // Status display Methods
        private void ShowStatus(string statusType, string message)
        {
            if (_mainWindow == null) return;

            System.Windows.Media.Brush notificationBrush;
            switch (statusType.ToLower())
            {
                case "error":
                    notificationBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(220, 53, 69));
                    break;
                case "warning":
                    notificationBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 193, 7));
                    break;
                case "success":
                    notificationBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(40, 167, 69));
                    break;
                default:
                    notificationBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 120, 215));
                    break;
            }

            _mainWindow.ShowNotification(message, notificationBrush);
        }

        // Hide status (Hide the status bar in the upper right corner of Control)
        private void HideStatus()
        {
            this.Dispatcher.Invoke(() =>
            {
                uiStatusLabel.Visibility = Visibility.Hidden;
            });
        }

        // Dynamic effect (three points)
        private void WaitingAnimationTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            this.Dispatcher.Invoke(() =>
            {
                this.waitingLabel.Content = _waitingTextTemplate + new string('.', _dotCount);
                _dotCount = (_dotCount % 3) + 1; // Loop 1→2→3→1
            });
        }

        /// <summary>
        /// Runs on a thread pool thread; HideStatus marshals to the UI thread.
        /// </summary>
        private void StatusTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            HideStatus();
        }
        #endregion
        #region private UI update
        // Export to Excel
        private async void ExportToExcel()
        {
            // Query all History Logs
            var historyData = SQLiteHelper.QueryHistoryLogs();
            // A null or empty table shows an error and creates no file.
            if (historyData == null || historyData.Rows.Count == 0)
            {
                ShowStatus("Error", "No data to export");
                return;
            }

            try
            {
                using (ExcelPackage package = new ExcelPackage())
                {
                    ExcelWorksheet worksheet = package.Workbook.Worksheets.Add("History Records");

                    // Write header
                    for (int i = 0; i < historyData.Columns.Count; i++)
                    {
                        // EPPlus cells are 1-based and row 1 holds the headers, so DataTable
                        // column i goes to Excel column i + 1.
                        worksheet.Cells[1, i + 1].Value = historyData.Columns[i].ColumnName;
                        worksheet.Cells[1, i + 1].Style.Font.Bold = true;
                        worksheet.Cells[1, i + 1].Style.Fill.PatternType = ExcelFillStyle.Solid;
                        worksheet.Cells[1, i + 1].Style.Fill.BackgroundColor.SetColor(Color.LightBlue);
                    }

                    // Write data（special time column processing）
                    for (int row = 0; row < historyData.Rows.Count; row++)
                    {
                        for (int col = 0; col < historyData.Columns.Count; col++)
                        {
                            // DataTable row r is written to Excel row r + 2, below the header.
                            var cell = worksheet.Cells[row + 2, col + 1];

                            // CreateTime Column Processing:
                            if (historyData.Columns[col].ColumnName.Equals("CreateTime", StringComparison.OrdinalIgnoreCase))
                            {
                                // Attempt to convert to DateTime (compatible with SQLite text time)
                                if (DateTime.TryParse(
                                    historyData.Rows[row][col].ToString(),
                                    out DateTime timeValue
                                ))
                                {
                                    // Excel dedicated time format
                                    cell.Value = timeValue;
                                    cell.Style.Numberformat.Format = "yyyy-MM-dd HH:mm:ss";
                                }
                                else
                                {
                                    // Store as plain text if resolution fails
                                    cell.Value = historyData.Rows[row][col].ToString();
                                }
                            }
                            // Processing of ordinary columns (not displayed in time)
                            else
                            {
                                // Other columns keep their DataTable value and type.
                                cell.Value = historyData.Rows[row][col];
                            }
                        }
                    }

                    // Runs after all data is written, so the widths fit the longest values.
                    worksheet.Cells.AutoFitColumns();

                    // Select Save Path
                    SaveFileDialog saveDialog = new SaveFileDialog
                    {
                        Filter = "Excel Files (*.xlsx)|*.xlsx",
                        Title = "Save History to Excel",
                        FileName = $"History_Records_{DateTime.Now:yyyyMMdd_HHmmss}",
                        // Verify that filenames do not contain illegal characters
                        ValidateNames = true,
                        // overwrite existing file
                        OverwritePrompt = true
                    };

                    // ShowDialog returns a nullable bool, and only true continues. Cancel and
                    // close both skip saving.
                    if (saveDialog.ShowDialog() == true)
                    {
                        // Convert to FileInfo object
                        var fileInfo = new FileInfo(saveDialog.FileName);

                        // Ensure target directory exists
                        if (!Directory.Exists(fileInfo.DirectoryName))
                        {
                            Directory.CreateDirectory(fileInfo.DirectoryName);
                        }

                        // Save file (using FileInfo ensures the file is properly closed after use)
                        package.SaveAs(fileInfo);

                        bool isDirectoryOpened = false;
                        // ========== Open file directory ==========
                        try
                        {
                            // Only execute when the directory exists (to prevent file save failure from leading to directory opening failure)
                            if (Directory.Exists(fileInfo.DirectoryName))
                            {
                                // Explorer's "/select," argument opens the folder with the saved
                                // file highlighted. The path is quoted so spaces in it survive.
                                var dirStartInfo = new ProcessStartInfo
                                {
                                    FileName = "explorer.exe",
                                    // "/select," forces selection of the specified file and opens the directory in File Explorer
                                    Arguments = $"/select,\"{fileInfo.FullName}\"",
                                    UseShellExecute = true,
                                    Verb = "open"
                                };
                                Process.Start(dirStartInfo);
                                isDirectoryOpened = true; // 标记目录打开成功
                            }
                        }
                        catch (Exception dirEx)
                        {
                            // The directory failed to open, but the file is saved and a warning is displayed.
                            ShowStatus("Warning", $"Failed to open directory: {dirEx.Message}");
                        }
                        // The taskbar flashes whether or not the folder opened.
                        TaskbarHelper.FlashTaskbar(Application.Current.MainWindow, 3, 500);
                        // Add a delay when the directory is open to avoid simultaneous opening of Explorer and Excel
                        if (isDirectoryOpened)
                        {
                            // Waits only when the folder opened, so Explorer comes up before the
                            // workbook's application.
                            await Task.Delay(1500);
                        }

                        // Open the file automatically after saving
                        try
                        {
                            // UseShellExecute opens the file with whichever application Windows
                            // associates with .xlsx.
                            var startInfo = new ProcessStartInfo
                            {
                                FileName = fileInfo.FullName,
                                UseShellExecute = true,
                                Verb = "open"
                            };
                            Process.Start(startInfo);
                        }
                        catch (Exception openEx)
                        {
                            // The return skips the success message; the warning already includes
                            // that the export itself succeeded.
                            ShowStatus("Warning", $"Export successful, but cannot open file: {openEx.Message}");
                            return;
                        }

                        ShowStatus("Success", $"Export successful: {fileInfo.FullName}");
                    }
                }
            }
            catch (Exception ex)
            {
                // Covers failures while building the workbook, creating the folder or saving.
                ShowStatus("Error", $"Export failed: {ex.Message}");
            }
        }
        #endregion

        /// <summary>
        /// Static and stateless: it forwards to the device UI configuration.
        /// </summary>
        internal static bool IsViewAvailable(string view)
        {
            return DeviceUIConfigService.IsViewVisible(view);
        }

        /// <summary>
        /// A command counts as available only when its view is visible and the command key is
        /// enabled for that view.
        /// </summary>
        internal static bool IsCommandAvailable(string view, string commandKey)
        {
            return IsViewAvailable(view) && DeviceUIConfigHelper.IsCommandEnabled(view, commandKey);
        }

        // Data Model 1: COM Port List Model
        public class ComPortModel : INotifyPropertyChanged
        {
            private string _comPort;
            private string _deviceDesc;
            private string _deviceID;
            private int _progressValue;
            private string _progressText;
            private string _scanTime;

            public string ComPort
            {
                get => _comPort;
                set { _comPort = value; OnPropertyChanged(nameof(ComPort)); }
            }

            public string DeviceDesc
            {
                get => _deviceDesc;
                set { _deviceDesc = value; OnPropertyChanged(nameof(DeviceDesc)); }
            }

            public string DeviceID
            {
                get => _deviceID;
                set { _deviceID = value; OnPropertyChanged(nameof(DeviceID)); }
            }

            public int ProgressValue
            {
                get => _progressValue;
                set { _progressValue = value; OnPropertyChanged(nameof(ProgressValue)); }
            }

            public string ProgressText
            {
                get => _progressText;
                set { _progressText = value; OnPropertyChanged(nameof(ProgressText)); }
            }

            public string ScanTime
            {
                get => _scanTime;
                set { _scanTime = value; OnPropertyChanged(nameof(ScanTime)); }
            }

            public event PropertyChangedEventHandler? PropertyChanged;
            private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        // Data Model 2: History List Model
        public class HistoryLogModel
        {
            public int Id { get; set; }
            public string ComPort { get; set; }
            public string DeviceID { get; set; }
            public string Command { get; set; }
            public string Response { get; set; }
            public string Status { get; set; }
            public DateTime CreateTime { get; set; }
        }

        // Communication resources for COM ports (SerialPort, lock, status) Model
        private class ComPortResource
        {
            public SerialPort Serial { get; set; } // reused serial port instance
            public object LockObj { get; set; } // per-COM port lock (ensure one thread sends command)
            public bool IsOpen { get; set; } // Port Open Status

            public ComPortResource()
            {
                // Uses the application's default line settings. ReadTimeout bounds each read, so a
                // silent device raises TimeoutException instead of blocking forever.
                Serial = new SerialPort
                {
                    BaudRate = AppConstants.SERIAL_PORT_DEFAULT_BAUD_RATE,
                    DataBits = AppConstants.SERIAL_PORT_DEFAULT_DATA_BITS,
                    Parity = AppConstants.SERIAL_PORT_DEFAULT_PARITY,
                    StopBits = AppConstants.SERIAL_PORT_DEFAULT_STOP_BITS,
                    ReadTimeout = AppConstants.SERIAL_PORT_READ_TIMEOUT_MS // read timeout（prevent lock that is hard to shut down）
                };
                LockObj = new object();
                IsOpen = false;
            }
        }
    }
}
