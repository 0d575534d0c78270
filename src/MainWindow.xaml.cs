/*
 * MainWindow is the shell of a WPF configurator for serial-connected devices. It hosts navigation,
 * swaps page views into MainContentPanel, and turns SerialPortManager's port, status and model
 * events into bound status text and per-model UI configuration. It knows which settings groups of
 * AppRootSettings were edited by snapshotting each tracked settings object to JSON and comparing
 * it with a baseline taken at the last load or send; Save Changed turns the dirty group keys into
 * device commands and sends them on a pool thread. It also keeps a colored, searchable log, a
 * notification banner shared by progress counters and short messages, a manual-command history
 * saved as JSON, and a lock-guarded map of serial helpers keyed by IMEI or port. Bulk reloads must
 * run with change tracking suppressed, then re-register or refresh baselines and clear the dirty
 * keys, or every group reads as changed.
 */
using LanmeLia.Controls;
using LanmeLia.Models;
using SharpVectors.Converters;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.IO.Ports;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace LanmeLia
{
    public partial class MainWindow : Window, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Shorthand that formats a localization key with its arguments through the shared
        /// LocalizationService. Field initializers below call it, so their text is in whatever
        /// culture is active when the window is constructed and is only refreshed where code writes
        /// it again.
        /// </summary>
        private static string L(string key, params object[] args) => Localization.LocalizationService.Instance.GetString(key, args);
        /// <summary>
        /// Backing flag for whether any tracked settings group differs from its baseline; only
        /// UpdateChangedGroupButtonState writes it, from the count of _changedGroupKeys.
        /// </summary>
        private bool _hasChangedGroupCommands;
        public bool HasChangedGroupCommands
        {
            get { return _hasChangedGroupCommands; }
            private set
            {
                // The early return means a notification is raised only on a real flip between true
                // and false, not on every recount.
                if (_hasChangedGroupCommands == value) return;
                _hasChangedGroupCommands = value;
                OnPropertyChanged(nameof(HasChangedGroupCommands));
            }
        }

        /// <summary>
        /// Label built from the number of dirty group keys, e.g. three changed groups give "Save
        /// Changed (3)". Being computed, it is only re-read when UpdateChangedGroupButtonState
        /// raises its notification.
        /// </summary>
        public string SaveChangedButtonText => _changedGroupKeys.Count > 0
            ? $"Save Changed ({_changedGroupKeys.Count})"
            : "Save Changed";

        /// <summary>
        /// Joins view and group with a pipe, e.g. ("SystemView", "Low Power Mode") gives
        /// "SystemView|Low Power Mode". The same format is used when sources are registered for
        /// tracking and when BuildCommandsForChangedGroups tests membership, so both sides must
        /// build keys identically.
        /// </summary>
        private static string GroupKey(string view, string group)
        {
            return $"{view}|{group}";
        }

        /// <summary>
        /// Source collection for the history grid, rebuilt in count order from _manualCommandMap;
        /// ManualCommandHistoryView is its default view with the search filter attached, and stays
        /// null until InitializeManualCommandHistory runs.
        /// </summary>
        public ObservableCollection<ManualCommandHistoryItem> ManualCommandHistoryItems { get; } = new ObservableCollection<ManualCommandHistoryItem>();
        public ICollectionView ManualCommandHistoryView { get; private set; }

        private string _manualCommandSearchText = string.Empty;

        public string ManualCommandSearchText
        {
            get => _manualCommandSearchText;
            set
            {
                // Refreshing the view after the text changes makes FilterManualCommandHistory run
                // again over every item; the null-conditional covers a set before the view exists.
                if (_manualCommandSearchText == value) return;
                _manualCommandSearchText = value;
                OnPropertyChanged(nameof(ManualCommandSearchText));
                ManualCommandHistoryView?.Refresh();
            }
        }

        private bool _isManualHistoryOpen;
        /// <summary>
        /// Bound open state of the docked history panel; opening it through the toggle closes the
        /// communication-tools panel, and the reverse holds in SettingsButton_Click.
        /// </summary>
        public bool IsManualHistoryOpen
        {
            get => _isManualHistoryOpen;
            set
            {
                if (_isManualHistoryOpen == value) return;
                _isManualHistoryOpen = value;
                OnPropertyChanged(nameof(IsManualHistoryOpen));
                // ManualHistoryArrowGlyph is derived from this flag, so its notification has to be
                // raised here as well or bound glyphs would go stale.
                OnPropertyChanged(nameof(ManualHistoryArrowGlyph));
            }
        }

        public string ManualHistoryArrowGlyph => IsManualHistoryOpen ? ">" : "<";

        private bool _isComToolOpen;
        /// <summary>
        /// Bound open state of the communication-tools panel; set false whenever the history panel
        /// opens.
        /// </summary>
        public bool IsComToolOpen
        {
            get => _isComToolOpen;
            set
            {
                if (_isComToolOpen == value) return;
                _isComToolOpen = value;
                OnPropertyChanged(nameof(IsComToolOpen));
            }
        }

        // 设备连接状态属性
        private string _deviceConnectionStatus = L("mw.not_connected");
        /// <summary>
        /// Header connection text written by UpdateDeviceStatus; like DeviceImei and
        /// ConnectedPortCount its setter notifies even when the value is unchanged.
        /// </summary>
        public string DeviceConnectionStatus
        {
            get => _deviceConnectionStatus;
            set { _deviceConnectionStatus = value; OnPropertyChanged(nameof(DeviceConnectionStatus)); }
        }

        // 设备IMEI号属性
        private string _deviceImei = L("mw.unknown");
        public string DeviceImei
        {
            get => _deviceImei;
            set { _deviceImei = value; OnPropertyChanged(nameof(DeviceImei)); }
        }

        /// <summary>
        /// Only 0 or 1 is ever written, from the same open-port check UpdateDeviceStatus uses for
        /// its connected state.
        /// </summary>
        private int _connectedPortCount;
        public int ConnectedPortCount
        {
            get => _connectedPortCount;
            set { _connectedPortCount = value; OnPropertyChanged(nameof(ConnectedPortCount)); }
        }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// The window is its own DataContext, so every bound property of this class reports changes
        /// through this one method.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Localized label of the config-load counter, captured at construction and re-read on
        /// language change; _configLoadCurrentStep is the step shown, and
        /// _isConfigLoadProgressActive says whether the banner currently belongs to that counter.
        /// </summary>
        private string _configLoadProgressPrefix = L("mw.config_loading");
        private int _configLoadCurrentStep;
        private bool _isConfigLoadProgressActive;
        public string ConfigLoadProgressText
        {
            get
            {
                // Composes "label: current/total" with the total read live from AppRootSettings,
                // e.g. step 4 of 12 gives "<label>: 4/12".
                return $"{_configLoadProgressPrefix}: {_configLoadCurrentStep}/{AppRootSettings.Instance.ConfigLoadTotalSteps}";
            }
            private set
            {
                // Only text of that same shape is parsed: "<label>: 4/12" split on '/' gives
                // "<label>: 4", split on ':' and trimmed gives 4. Any other text is ignored.
                if (value.Contains("/") && value.StartsWith(L("mw.config_loading") + ": "))
                {
                    _configLoadCurrentStep = int.Parse(value.Split('/')[0].Split(':')[1].Trim());
                }
            }
        }

        /// <summary>
        /// Takes the banner over for a send counter: counters reset, text reads 0 of the total, and
        /// the auto-hide timer is stopped so the banner stays until HideSendProgressNotification or
        /// another message replaces it. Must run before UpdateSendProgress, which drops updates
        /// while the total is 0.
        /// </summary>
        public void ShowSendProgressNotification(int totalSteps)
        {
            _sendTotalSteps = totalSteps;
            _sendCurrentStep = 0;
            NotificationText.Text = L("mw.sending_commands_progress", _sendCurrentStep, _sendTotalSteps);
            NotificationPanel.Background = new SolidColorBrush(Color.FromRgb(0, 120, 215));
            NotificationPanel.Visibility = Visibility.Visible;
            _isSendProgressActive = true;
            _notificationTimer?.Stop();
        }

        public void UpdateSendProgress(int newCurrentStep)
        {
            // A total of 0 means no send is in progress or it was already hidden, so late updates
            // posted from a worker loop are dropped.
            if (_sendTotalSteps <= 0) return;

            // Steps outside 0..total are ignored. The text is rewritten only while the banner
            // still belongs to the send counter, so a completion message shown meanwhile is not
            // overwritten by queued updates.
            if (newCurrentStep >= 0 && newCurrentStep <= _sendTotalSteps)
            {
                _sendCurrentStep = newCurrentStep;
                if (_isSendProgressActive)
                {
                    NotificationText.Text = L("mw.sending_commands_progress", _sendCurrentStep, _sendTotalSteps);
                }
            }
        }

        public void HideSendProgressNotification()
        {
            // Acts only if the send counter still owns the banner; the counters go back to 0 so
            // any progress update still queued from the worker loop is rejected by the total
            // check.
            if (_isSendProgressActive)
            {
                NotificationPanel.Visibility = Visibility.Collapsed;
                _isSendProgressActive = false;
                _sendCurrentStep = 0;
                _sendTotalSteps = 0;
            }
        }

        public void ShowNotification(string message)
        {
            // Default overload, using the success background color.
            ShowNotification(message, new SolidColorBrush(Color.FromRgb(40, 167, 69)));
        }

        public void ShowNotification(string message, Brush backgroundColor)
        {
            // The message takes the banner over, so hiding the send progress leaves it shown.
            _isSendProgressActive = false;
            NotificationText.Text = message;
            NotificationPanel.Background = backgroundColor;
            NotificationPanel.Visibility = Visibility.Visible;
            // Stop followed by Start restarts the countdown, so each new message gets a full three
            // seconds even if the previous one was part way through.
            _notificationTimer?.Stop();
            _notificationTimer?.Start();
        }

        // 设备状态栏（底部栏）的状态变量
        private string _displayDeviceStatus = L("mw.device_not_connected");
        /// <summary>
        /// Bottom status-bar texts, set from port info by UpdateDeviceStatus and
        /// UpdateDeviceStatusPanel and reset to the localized "none" texts when disconnected.
        /// </summary>
        private string _displayImei = L("mw.imei_none");
        private string _displayVersion = L("mw.version_none");

        // 设备状态栏属性
        public string DisplayDeviceStatus
        {
            // The setters of the three status-bar properties notify on every write, even for an
            // unchanged value.
            get => _displayDeviceStatus;
            set
            {
                _displayDeviceStatus = value;
                OnPropertyChanged(nameof(DisplayDeviceStatus));
            }
        }

        public string DisplayImei
        {
            get => _displayImei;
            set
            {
                _displayImei = value;
                OnPropertyChanged(nameof(DisplayImei));
            }
        }

        public string DisplayVersion
        {
            get => _displayVersion;
            set
            {
                _displayVersion = value;
                OnPropertyChanged(nameof(DisplayVersion));
            }
        }

        /// <summary>
        /// The thirteen codes listed here are exactly the values NormalizeSupportedCulture can
        /// return, so the selector can always show the normalized selection; a new language has to
        /// be added in both places.
        /// </summary>
        public ObservableCollection<LanguageOption> AvailableLanguages { get; } = new ObservableCollection<LanguageOption>
        {
            new LanguageOption { Code = "en-US", DisplayName = "English" },
            new LanguageOption { Code = "zh-CN", DisplayName = "简体中文" },
            new LanguageOption { Code = "es-ES", DisplayName = "Español" },
            new LanguageOption { Code = "pt-BR", DisplayName = "Português (Brasil)" },
            new LanguageOption { Code = "ar-SA", DisplayName = "العربية" },
            new LanguageOption { Code = "fr-FR", DisplayName = "Français" },
            new LanguageOption { Code = "bn-BD", DisplayName = "বাংলা" },
            new LanguageOption { Code = "ru-RU", DisplayName = "Русский" },
            new LanguageOption { Code = "ur-PK", DisplayName = "اردو" },
            new LanguageOption { Code = "id-ID", DisplayName = "Indonesia" },
            new LanguageOption { Code = "de-DE", DisplayName = "Deutsch" },
            new LanguageOption { Code = "ja-JP", DisplayName = "日本語" },
            new LanguageOption { Code = "tr-TR", DisplayName = "Türkçe" }
        };

        /// <summary>
        /// Starts from the operating system UI culture; the constructor then overwrites it with the
        /// culture LocalizationService actually uses.
        /// </summary>
        private string _selectedLanguageCode = NormalizeSupportedCulture(System.Globalization.CultureInfo.CurrentUICulture.Name);

        /// <summary>
        /// Bound to the language selector; the setter only stores and notifies, and the actual
        /// switch happens in LanguageSelector_SelectionChanged.
        /// </summary>
        public string SelectedLanguageCode
        {
            get => _selectedLanguageCode;
            set
            {
                if (_selectedLanguageCode == value) return;
                _selectedLanguageCode = value;
                OnPropertyChanged(nameof(SelectedLanguageCode));
            }
        }

        /// <summary>
        /// The code here only reads this flag; while it is true, navigation and file actions stop
        /// with a warning message box instead of proceeding.
        /// </summary>
        public bool IsBatchSettingInProgress { get; set; } = false;

        /// <summary>
        /// Maps a trimmed IMEI or a "PORT:&lt;NAME&gt;" key to a serial helper, case-insensitively,
        /// so one helper can be reachable by both device and port. Every access in this class goes
        /// through _serialHelperMapLock.
        /// </summary>
        public Dictionary<string, Helpers.SerialPortHelper> _imeiSerialPortHelperMap = new Dictionary<string, Helpers.SerialPortHelper>(StringComparer.OrdinalIgnoreCase);
        private readonly object _serialHelperMapLock = new object();

        /// <summary>
        /// Uses the current port name as the fallback key; because TryGetSerialPortReader hands
        /// back a reader on every path, this returns a helper even for an unknown IMEI.
        /// </summary>
        public Helpers.SerialPortHelper? GetSerialPortReaderByImei(string imei)
        {
            TryGetSerialPortReader(imei, Services.SerialPortManager.CurrentPortInfo?.PortName, out var reader);
            return reader;
        }

        /// <summary>
        /// Lookup order: usable IMEI, then port key, then SerialPortManager's current helper, then
        /// a new helper built from the current version. Returns true on every path. Example: IMEI
        /// "Unknown" with port "com3" skips the IMEI as unusable and tries "PORT:COM3".
        /// </summary>
        public bool TryGetSerialPortReader(string? imei, string? portName, out Helpers.SerialPortHelper reader)
        {
            lock (_serialHelperMapLock)
            {
                if (IsUsableDeviceId(imei) && _imeiSerialPortHelperMap.TryGetValue(imei!.Trim(), out reader!))
                {
                    return true;
                }

                var fallbackKey = BuildComFallbackKey(portName);
                if (!string.IsNullOrEmpty(fallbackKey) && _imeiSerialPortHelperMap.TryGetValue(fallbackKey, out reader!))
                {
                    return true;
                }
            }

            // The lock is released before reading the manager's helper and taken again only to
            // store a newly built one.
            reader = Services.SerialPortManager.CurrentSerialPortHelper!;
            if (reader != null)
            {
                return true;
            }

            // Absolute fallback: never return null at wire-up layer.
            var fallbackVersion = Services.SerialPortManager.CurrentPortInfo?.Version;
            // A blank version becomes "Unknown" before the helper is built.
            if (string.IsNullOrWhiteSpace(fallbackVersion))
            {
                fallbackVersion = "Unknown";
            }

            reader = new Helpers.SerialPortHelper(fallbackVersion);
            // The new helper is cached only when a port name is known; without one, each call
            // builds a fresh helper.
            var fallbackKeyToStore = BuildComFallbackKey(portName);
            if (!string.IsNullOrEmpty(fallbackKeyToStore))
            {
                lock (_serialHelperMapLock)
                {
                    _imeiSerialPortHelperMap[fallbackKeyToStore] = reader;
                }
            }

            return true;
        }

        /// <summary>
        /// Registers the same helper under the IMEI when usable and under the port key when a port
        /// is given, replacing earlier entries; a null reader is ignored and nothing is stored.
        /// </summary>
        public void SetSerialPortReaderByImei(string imei, Helpers.SerialPortHelper reader, string? portName = null)
        {
            if (reader == null)
                return;
            lock (_serialHelperMapLock)
            {
                if (IsUsableDeviceId(imei))
                    _imeiSerialPortHelperMap[imei!.Trim()] = reader;

                var fallbackKey = BuildComFallbackKey(portName);
                if (!string.IsNullOrEmpty(fallbackKey))
                    _imeiSerialPortHelperMap[fallbackKey] = reader;
            }
        }

        /// <summary>
        /// Example: " com3 " becomes "PORT:COM3". The prefix keeps port keys apart from IMEI keys
        /// in the shared map; a blank name gives an empty string, which callers read as "no port
        /// key".
        /// </summary>
        private static string BuildComFallbackKey(string? portName)
        {
            if (string.IsNullOrWhiteSpace(portName))
                return string.Empty;

            return "PORT:" + portName.Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Rejects blanks and the placeholder or status texts that can stand where an IMEI is
        /// expected, so they never become map keys. Checks run on the trimmed value and ignore
        /// case, e.g. "failed: timeout" is rejected.
        /// </summary>
        private static bool IsUsableDeviceId(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;

            var normalized = value.Trim();
            if (normalized.Equals("Unknown", StringComparison.OrdinalIgnoreCase))
                return false;
            if (normalized.Equals("Loading...", StringComparison.OrdinalIgnoreCase))
                return false;
            if (normalized.Equals("Retrieving...", StringComparison.OrdinalIgnoreCase))
                return false;
            if (normalized.StartsWith("Failed:", StringComparison.OrdinalIgnoreCase))
                return false;
            if (normalized.StartsWith("Error:", StringComparison.OrdinalIgnoreCase))
                return false;

            return true;
        }

        /// <summary>
        /// Both JSON files are resolved next to the executable.
        /// </summary>
        private readonly string _deviceUiConfigPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DeviceUIConfig.json");
        private readonly string _brandingConfigPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Branding.json");
        /// <summary>
        /// Title from Branding.json; UpdateWindowTitle prefers it over the localized default.
        /// </summary>
        private string? _brandingAppTitle;
        /// <summary>
        /// Guards DeviceUIConfigHelper.InitializeConfiguration so it runs once, with the first
        /// model that reaches EnsureDeviceUiConfigInitialized.
        /// </summary>
        private bool _isDeviceUiConfigInitialized;
        private DeviceConfig? _currentDeviceUIConfig;
        /// <summary>
        /// Starts true and is recomputed in ApplyDeviceConfigurations from the Collision Alarm
        /// group visibility of the selected model.
        /// </summary>
        private bool _isCollisionAlarmVisible = true;

        public bool IsCollisionAlarmVisible
        {
            get => _isCollisionAlarmVisible;
            private set
            {
                if (_isCollisionAlarmVisible == value) return;
                _isCollisionAlarmVisible = value;
                OnPropertyChanged(nameof(IsCollisionAlarmVisible));
            }
        }

        /// <summary>
        /// Last configuration fetched from DeviceUIConfigService; null until a model has been
        /// applied, and EnsureDeviceUiConfigReadyForActionAsync treats non-null as ready.
        /// </summary>
        public DeviceConfig? CurrentDeviceUIConfig
        {
            get => _currentDeviceUIConfig;
            private set
            {
                _currentDeviceUIConfig = value;
                OnPropertyChanged(nameof(CurrentDeviceUIConfig));
            }
        }

        private const string UpdateManifestUrl = "https://your-server.example.com/lanmelia/update.json";
        /// <summary>
        /// One shared client serves both the manifest fetch and the installer download; its
        /// three-minute timeout bounds each request.
        /// </summary>
        private static readonly HttpClient _updateHttpClient = new HttpClient { Timeout = TimeSpan.FromMinutes(3) };
        /// <summary>
        /// While false, CheckForUpdatesAsync stops at its first check and reports that there is no
        /// new version.
        /// </summary>
        private static readonly bool EnableRemoteUpdateCheck = false;

        /// <summary>
        /// Auto-hides the banner three seconds after ShowNotification; it is created in the
        /// constructor, so callers use the null-conditional form.
        /// </summary>
        private DispatcherTimer _notificationTimer;
        /// <summary>
        /// isLogHidden is true while the log column is collapsed; _logPanelAutoHidden is true only
        /// when a resize hid it, so widening the window restores it but a user's own hide is kept.
        /// </summary>
        private bool isLogHidden;
        private bool _logPanelAutoHidden;
        /// <summary>
        /// Below this window width the log panel is hidden and requests to show it are refused.
        /// </summary>
        private const double MinWindowWidthForLogPanel = 300;
        /// <summary>
        /// Only the first Ctrl+L of the session shows the shortcut hint.
        /// </summary>
        private bool isFirstCtrlL = true;
        /// <summary>
        /// Re-entrancy guard: while UpdateLogToggleUi mirrors the panel state into
        /// IsHeaderLogVisible, the setter must not call SetLogPanelVisibility again.
        /// </summary>
        private bool _isUpdatingLogToggleUi;
        /// <summary>
        /// While true, a selection change in the history grid does not copy the command into the
        /// input box, so picking a description cell to edit leaves the input alone.
        /// </summary>
        private bool _isEditingHistoryDescriptionCell;
        /// <summary>
        /// Bounds and gap used by UpdateHeaderActionButtonWidths for the shared header button
        /// width.
        /// </summary>
        private const double HeaderButtonMinWidth = 96;
        private const double HeaderButtonMaxWidth = 260;
        private const double HeaderButtonColumnGap = 4;
        /// <summary>
        /// Width restored when the log panel is shown; saved when it is hidden and lowered when the
        /// window shrinks.
        /// </summary>
        private double lastLogWidth = 390; // 初始日志宽度

        /// <summary>
        /// Set by DisableUIForConfigLoad and cleared by EnableUIAfterConfigLoad; most actions check
        /// it and show a wait message instead of running.
        /// </summary>
        private bool _isConfigLoading = false; // 标记配置是否正在加载
        /// <summary>
        /// Send-progress state shared by ShowSendProgressNotification, UpdateSendProgress and
        /// HideSendProgressNotification.
        /// </summary>
        private bool _isSendProgressActive = false;
        private int _sendCurrentStep = 0;
        private int _sendTotalSteps = 0;
        private bool _isHeaderLogVisible;

        /// <summary>
        /// Serializes appends to the log document; appends themselves already run on the
        /// dispatcher.
        /// </summary>
        private readonly object _logLock = new object();
        /// <summary>
        /// Ranges found by the last log search; the index points at the current match and is -1
        /// when there is none.
        /// </summary>
        private readonly List<TextRange> _logSearchMatches = new List<TextRange>();
        private int _currentLogSearchIndex = -1;
        /// <summary>
        /// Brushes for all search matches, the current match, ordinary log lines and lines marked
        /// as received.
        /// </summary>
        private readonly Brush _logSearchHighlightBrush = new SolidColorBrush(Color.FromRgb(255, 235, 59));
        private readonly Brush _logSearchCurrentBrush = new SolidColorBrush(Color.FromRgb(255, 193, 7));
        private readonly Brush _sentCommandBrush = new SolidColorBrush(Color.FromRgb(0, 102, 204));
        private readonly Brush _responseBrush = new SolidColorBrush(Color.FromRgb(40, 167, 69));
        private readonly Brush _defaultLogBrush = new SolidColorBrush(Colors.Black);

        /// <summary>
        /// Bound to a header toggle. A user flip shows or hides the panel as a user action and logs
        /// it; when UpdateLogToggleUi sets it to mirror the panel, the guard below stops after
        /// notifying so it does not loop back.
        /// </summary>
        public bool IsHeaderLogVisible
        {
            get => _isHeaderLogVisible;
            set
            {
                if (_isHeaderLogVisible == value)
                    return;

                _isHeaderLogVisible = value;
                OnPropertyChanged(nameof(IsHeaderLogVisible));

                if (_isUpdatingLogToggleUi)
                {
                    return;
                }

                SetLogPanelVisibility(value, userInitiated: true);
                string stateText = value ? L("xaml.on") : L("xaml.off");
                AppendLog(L("mw.log_visibility_toggled", stateText));
            }
        }

        /// <summary>
        /// Description text when a description edit began, compared in CellEditEnding to decide
        /// whether to announce a save.
        /// </summary>
        private string _manualHistoryDescBeforeEdit = string.Empty;
        /// <summary>
        /// History file under the roaming application data folder, in LanmeLia\Config.
        /// </summary>
        private readonly string _manualCommandHistoryPath = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "LanmeLia",
            "Config",
            "ManualCommandHistory.json");
        /// <summary>
        /// Canonical history store, keyed by command text ignoring case, so "at" and "AT" share one
        /// entry and its count; the bound collection is rebuilt from it.
        /// </summary>
        private readonly Dictionary<string, ManualCommandHistoryItem> _manualCommandMap = new Dictionary<string, ManualCommandHistoryItem>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps each tracked settings object to the group keys it makes dirty. One object can feed
        /// several groups (VibrationGps), and several objects can feed one group (each GPRS
        /// server).
        /// </summary>
        private readonly Dictionary<INotifyPropertyChanged, HashSet<string>> _trackedGroupSources = new Dictionary<INotifyPropertyChanged, HashSet<string>>();
        /// <summary>
        /// JSON snapshot of each tracked object at its last load, import or send, compared against
        /// fresh snapshots on every change.
        /// </summary>
        private readonly Dictionary<INotifyPropertyChanged, string> _trackedGroupBaselines = new Dictionary<INotifyPropertyChanged, string>();
        /// <summary>
        /// Group keys whose source differs from its baseline; drives the Save Changed button and
        /// BuildCommandsForChangedGroups.
        /// </summary>
        private readonly HashSet<string> _changedGroupKeys = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Starts true so property changes during construction are not counted; bulk loads set it
        /// true again around their mutations.
        /// </summary>
        private bool _suppressChangedGroupTracking = true;

        /// <summary>
        /// On-disk shape of one history record in the JSON file.
        /// </summary>
        private sealed class ManualCommandHistoryStorageItem
        {
            public string Command { get; set; } = string.Empty;
            public int Count { get; set; }
            public string Description { get; set; } = string.Empty;
        }

        /// <summary>
        /// History entry bound to the grid: Command is fixed at creation, while Count and
        /// Description notify, and a Description change makes the window save the file.
        /// </summary>
        public sealed class ManualCommandHistoryItem : INotifyPropertyChanged
        {
            private int _count;

            public string Command { get; init; } = string.Empty;
            public int Count
            {
                get => _count;
                set
                {
                    if (_count == value) return;
                    _count = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Count)));
                }
            }
            public string Description
            {
                get => _description;
                set
                {
                    if (_description == value) return;
                    _description = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Description)));
                }
            }

            private string _description = string.Empty;
            public event PropertyChangedEventHandler? PropertyChanged;
        }

        /// <summary>
        /// Item of the language selector; Code is the culture name passed to LocalizationService.
        /// </summary>
        public sealed class LanguageOption
        {
            public string Code { get; init; } = string.Empty;
            public string DisplayName { get; init; } = string.Empty;
        }

        /// <summary>
        /// Update manifest fields; CheckForUpdatesAsync requires both to be non-blank.
        /// </summary>
        private sealed class UpdateManifest
        {
            public string LatestVersion { get; set; } = string.Empty;
            public string MsiUrl { get; set; } = string.Empty;
        }

        public MainWindow()
        {
            // InitializeComponent must come first so the named elements used by every later step
            // exist.
            InitializeComponent();
            ApplyBrandingConfig();
            InitializeManualCommandHistory();
            // Aligns the selector with the culture LocalizationService really uses, which can
            // differ from the OS UI culture used by the field initializer.
            SelectedLanguageCode = NormalizeSupportedCulture(Localization.LocalizationService.Instance.CurrentCulture);
            LanmeLia.Services.SerialPortManager.DeviceModelChanged += OnDeviceModelChanged;
            UpdateWindowTitle();
            // The dashboard is the start page.
            SetMainContent(new DashboardView());

            // 通知3秒后自动隐藏
            _notificationTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            // The tick hides the banner and stops the timer, so each Start gives one hide.
            _notificationTimer.Tick += (s, e) =>
            {
                NotificationPanel.Visibility = Visibility.Collapsed;
                _notificationTimer.Stop();
            };

            // Applies the saved log-panel setting before the resize handlers are attached.
            InitializeLogPanelVisibility();
            KeyDown += MainWindow_KeyDown;
            // Three resize handlers: clamp the log column, auto-hide or restore the log panel, and
            // refit the header buttons.
            SizeChanged += MainWindow_SizeChanged;
            SizeChanged += MainWindow_SizeChangedForLogPanel;
            SizeChanged += (_, __) => UpdateHeaderActionButtonWidths();
            Loaded += (_, __) => UpdateHeaderActionButtonWidths();
            Closed += MainWindow_Closed;
            // Bindings in the window's XAML resolve against this window's own properties.
            DataContext = this;

            // Baselines are captured while tracking is still suppressed; only after the next line
            // do edits mark groups dirty.
            InitializeChangedGroupTracking();
            _suppressChangedGroupTracking = false;

            // 注册端口状态变化事件
            LanmeLia.Services.SerialPortManager.PortOpened += UpdateDeviceStatus;
            LanmeLia.Services.SerialPortManager.PortClosed += UpdateDeviceStatus;
            LanmeLia.Services.SerialPortManager.DeviceConnectionStatusChanged += SerialPortManager_DeviceConnectionStatusChanged;
            LanmeLia.Services.SerialPortManager.PortOpened += SerialPortManager_PortOpened;
            LanmeLia.Services.SerialPortManager.PortClosed += SerialPortManager_PortClosed;
            // Reads the current port state once, in case a port was already open before these
            // handlers were attached.
            UpdateDeviceStatus();

            // The reported total is ignored because ConfigLoadProgressText reads the total from
            // AppRootSettings directly.
            AppRootSettings.OnConfigLoadProgress += (current, total) => UpdateConfigLoadProgress(current);

            // Redraws the content and log panels whenever the window is activated.
            Activated += (s, e) =>
            {
                MainContentPanel.InvalidateVisual();
                LogPanel.InvalidateVisual();
            };

            // Database setup runs as the last constructor step.
            Helpers.SQLiteHelper.InitDatabase();
        }

        private void ApplyBrandingConfig()
        {
            // Without a branding file the XAML defaults stay in place and the title uses the
            // localized default.
            var branding = AppBranding.Load(_brandingConfigPath);
            if (branding == null)
            {
                return;
            }

            _brandingAppTitle = branding.AppTitle;
            var theme = branding.GetEffectiveTheme();

            // Each theme color is written under its key to both application and window resources,
            // so a brush looked up by key at either level gets the branded color; blank or
            // unparsable colors are skipped one by one.
            ApplyBrushIfPresent("NavBackground", theme.NavBackground);
            ApplyBrushIfPresent("NavHover", theme.NavHover);
            ApplyBrushIfPresent("NavSelected", theme.NavSelected);
            ApplyBrushIfPresent("NavText", theme.NavText);
            ApplyBrushIfPresent("NavIcon", theme.NavIcon);
            ApplyBrushIfPresent("PrimaryAccent", theme.PrimaryAccent);
            ApplyBrushIfPresent("PrimaryAccentLight", theme.PrimaryAccentLight);
            ApplyBrushIfPresent("TextDark", theme.TextDark);
            ApplyBrushIfPresent("DeviceStatusBg", theme.DeviceStatusBg);
            ApplyBrushIfPresent("ContentHeaderText", theme.ContentHeaderText);
            ApplyBrushIfPresent("DisabledBackground", theme.DisabledBackground);
            ApplyBrushIfPresent("DisabledForeground", theme.DisabledForeground);
            ApplyBrushIfPresent("ToggleOffBackground", theme.ToggleOffBackground);
            ApplyBrushIfPresent("ToggleOffBorder", theme.ToggleOffBorder);

            // The window background is set as a property rather than a resource.
            if (!string.IsNullOrWhiteSpace(theme.WindowBackground))
            {
                var windowBrush = TryCreateBrush(theme.WindowBackground!);
                if (windowBrush != null)
                {
                    Background = windowBrush;
                }
            }

            var basePath = AppDomain.CurrentDomain.BaseDirectory;
            // Icon and logo paths are resolved against the executable folder; a missing file
            // leaves the default icon or logo.
            var iconPath = AppBranding.ResolvePath(branding.WindowIconIco, basePath);
            if (!string.IsNullOrWhiteSpace(iconPath) && System.IO.File.Exists(iconPath))
            {
                Icon = BitmapFrame.Create(new Uri(iconPath!, UriKind.Absolute));
            }

            var logoPath = AppBranding.ResolvePath(branding.LogoSvg, basePath);
            if (!string.IsNullOrWhiteSpace(logoPath) && System.IO.File.Exists(logoPath))
            {
                // The SVG logo replaces the fallback logo only when its file exists.
                TopBannerLogoSvg.Source = new Uri(logoPath!, UriKind.Absolute);
                TopBannerLogoSvg.Visibility = Visibility.Visible;
                TopBannerLogoFallback.Visibility = Visibility.Collapsed;
            }

            // Runs after _brandingAppTitle is set so the branded title is applied.
            UpdateWindowTitle();
        }

        private void ApplyBrushIfPresent(string resourceKey, string? colorValue)
        {
            if (string.IsNullOrWhiteSpace(colorValue))
            {
                return;
            }

            var brush = TryCreateBrush(colorValue!);
            if (brush == null)
            {
                return;
            }

            // The application-level write is skipped when there is no current Application or it
            // has no resources.
            if (System.Windows.Application.Current?.Resources != null)
            {
                System.Windows.Application.Current.Resources[resourceKey] = brush;
            }

            Resources[resourceKey] = brush;
        }

        /// <summary>
        /// ColorConverter accepts forms such as "#RRGGBB" or "#AARRGGBB" and named colors; input
        /// that throws or does not convert to a Color gives null, and the caller then skips it.
        /// </summary>
        private static SolidColorBrush? TryCreateBrush(string colorValue)
        {
            try
            {
                var converted = ColorConverter.ConvertFromString(colorValue);
                if (converted is Color color)
                {
                    return new SolidColorBrush(color);
                }
            }
            catch
            {
                // ignore invalid color configuration
            }

            return null;
        }

        private void InitializeManualCommandHistory()
        {
            // The view and its filter are set up before loading, so the rebuild after loading
            // refreshes an already filtered view.
            ManualCommandHistoryView = CollectionViewSource.GetDefaultView(ManualCommandHistoryItems);
            ManualCommandHistoryView.Filter = FilterManualCommandHistory;
            LoadManualCommandHistoryFromDisk();
        }

        private void InitializeChangedGroupTracking()
        {
            // Old sources are unhooked first; after a reload the settings objects may be new, and
            // stale objects would otherwise keep this window's handler attached.
            UnregisterTrackedGroupSources();
            _changedGroupKeys.Clear();

            // With no settings instance nothing is tracked and the button state is refreshed to
            // empty.
            var settings = AppRootSettings.Instance;
            if (settings == null)
            {
                UpdateChangedGroupButtonState();
                return;
            }

            // Each settings object is registered under its group key and its baseline is
            // snapshotted now; null sections are skipped by the null check in
            // RegisterTrackedSource.
            RegisterTrackedSource(settings.SystemView?.Mileage, GroupKey("SystemView", "Mileage Statistics"));
            RegisterTrackedSource(settings.SystemView?.VirtualAcc, GroupKey("SystemView", "Virtual ACC Control"));
            RegisterTrackedSource(settings.SystemView?.TimeZone, GroupKey("SystemView", "Time & Time Zone"));
            RegisterTrackedSource(settings.SystemView?.StaticPoint, GroupKey("SystemView", "Static Point Control"));
            RegisterTrackedSource(settings.SystemView?.LowPower, GroupKey("SystemView", "Low Power Mode"));

            RegisterTrackedSource(settings.GprsView?.APN, GroupKey("GPRSSettingsView", "APN Configuration"));
            // Every server object joins the same GPRS group key, so an edit to any one server
            // marks the whole server group dirty.
            if (settings.GprsView?.Servers != null)
            {
                foreach (var server in settings.GprsView.Servers)
                {
                    RegisterTrackedSource(server, GroupKey("GPRSSettingsView", "GPRS Configuration"));
                }
            }

            RegisterTrackedSource(settings.SmsView?.SosNumbers, GroupKey("SMSSettingsView", "SOS Number Configuration"));
            RegisterTrackedSource(settings.SmsView?.CenterNumber, GroupKey("SMSSettingsView", "Center Number & SMS Alarms"));
            RegisterTrackedSource(settings.SmsView?.DelayDefense, GroupKey("SMSSettingsView", "Delay Defense Settings"));

            RegisterTrackedSource(settings.AlarmView?.VibrationAlarm, GroupKey("AlarmSettingView", "Vibration Alarm"));
            RegisterTrackedSource(settings.AlarmView?.SosAlarm, GroupKey("AlarmSettingView", "SOS Button Alarm"));
            RegisterTrackedSource(settings.AlarmView?.PowerOffAlarm, GroupKey("AlarmSettingView", "Power Off Alarm"));
            RegisterTrackedSource(settings.AlarmView?.LowBatteryAlarm, GroupKey("AlarmSettingView", "Low Battery Alarm"));
            RegisterTrackedSource(settings.AlarmView?.OverSpeedAlarm, GroupKey("AlarmSettingView", "Over Speed Alarm"));
            RegisterTrackedSource(settings.AlarmView?.AccelerationAlarm, GroupKey("AlarmSettingView", "Rapid Acceleration Alarm"));
            RegisterTrackedSource(settings.AlarmView?.DecelerationAlarm, GroupKey("AlarmSettingView", "Rapid Deceleration Alarm"));
            RegisterTrackedSource(settings.AlarmView?.RushTurnAlarm, GroupKey("AlarmSettingView", "Rush Turn Alarm"));
            RegisterTrackedSource(settings.AlarmView?.AccChangeAlarm, GroupKey("AlarmSettingView", "ACC Change Alarm"));
            RegisterTrackedSource(settings.AlarmView?.CollisionAlarm, GroupKey("AlarmSettingView", "Collision Alarm"));
            RegisterTrackedSource(settings.AlarmView?.EngineIdleAlarm, GroupKey("AlarmSettingView", "Engine Idle Alarm"));
            RegisterTrackedSource(settings.AlarmView?.EngineOnOffAlarm, GroupKey("AlarmSettingView", "Engine ON/OFF Alarm"));
            RegisterTrackedSource(settings.AlarmView?.ExternalPowerAlarm, GroupKey("AlarmSettingView", "External Power Alarm"));
            RegisterTrackedSource(settings.AlarmView?.NormalizedSpeedAlarm, GroupKey("AlarmSettingView", "Normalized Speed Alarm"));

            RegisterTrackedSource(settings.DataAcqView?.GpsFrequency, GroupKey("DataAcquisitionView", "Positioning Frequency Configuration"));
            RegisterTrackedSource(settings.DataAcqView?.CornerTransmission, GroupKey("DataAcquisitionView", "Corner Supplementary Transmission"));
            RegisterTrackedSource(settings.DataAcqView?.Heartbeat, GroupKey("DataAcquisitionView", "Heartbeat Frequency Configuration"));
            // VibrationGps feeds two groups, so any change to it marks both, and
            // BuildCommandsForChangedGroups then emits both of its commands.
            RegisterTrackedSource(
                settings.DataAcqView?.VibrationGps,
                GroupKey("DataAcquisitionView", "Vibration-Triggered Location"),
                GroupKey("DataAcquisitionView", "Vibration Sensitivity"));

            // Publishes the cleared state once all sources are registered.
            UpdateChangedGroupButtonState();
        }

        /// <summary>
        /// Blank keys are dropped. A source seen before only gains the new keys, keeps its existing
        /// baseline and is not subscribed a second time, so its handler stays attached once. A new
        /// source with no non-blank keys is not tracked.
        /// </summary>
        private void RegisterTrackedSource(INotifyPropertyChanged? source, params string[] groupKeys)
        {
            if (source == null || groupKeys == null || groupKeys.Length == 0)
            {
                return;
            }

            if (_trackedGroupSources.TryGetValue(source, out var existingKeys))
            {
                foreach (var key in groupKeys.Where(k => !string.IsNullOrWhiteSpace(k)))
                {
                    existingKeys.Add(key);
                }

                if (!_trackedGroupBaselines.ContainsKey(source))
                {
                    _trackedGroupBaselines[source] = CaptureTrackedSourceState(source);
                }

                return;
            }

            var keySet = new HashSet<string>(groupKeys.Where(k => !string.IsNullOrWhiteSpace(k)), StringComparer.Ordinal);
            if (keySet.Count == 0)
            {
                return;
            }

            _trackedGroupSources[source] = keySet;
            _trackedGroupBaselines[source] = CaptureTrackedSourceState(source);
            source.PropertyChanged += TrackedGroupSource_PropertyChanged;
        }

        /// <summary>
        /// Iterates over a copy of the keys, then clears both maps; _changedGroupKeys is left to
        /// the caller to clear.
        /// </summary>
        private void UnregisterTrackedGroupSources()
        {
            foreach (var source in _trackedGroupSources.Keys.ToList())
            {
                source.PropertyChanged -= TrackedGroupSource_PropertyChanged;
            }

            _trackedGroupSources.Clear();
            _trackedGroupBaselines.Clear();
        }

        /// <summary>
        /// Makes the current state of every tracked object its new baseline after the values are
        /// known to match the device or file; callers clear the dirty keys themselves.
        /// </summary>
        private void RefreshTrackedGroupBaselines()
        {
            foreach (var source in _trackedGroupSources.Keys.ToList())
            {
                _trackedGroupBaselines[source] = CaptureTrackedSourceState(source);
            }
        }

        private void TrackedGroupSource_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Ignored while suppressed, and for senders that are not tracked objects.
            if (_suppressChangedGroupTracking || !(sender is INotifyPropertyChanged source))
            {
                return;
            }

            // Tooltip properties change with localization, not with user edits, so they neither
            // trigger a check nor appear in snapshots.
            if (!string.IsNullOrWhiteSpace(e.PropertyName) &&
                e.PropertyName.EndsWith("Tooltip", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (!_trackedGroupSources.TryGetValue(source, out var keys) || keys.Count == 0)
            {
                return;
            }

            // Evaluate source-level dirty state vs its last applied baseline.
            var hasChanges = IsSourceDifferentFromBaseline(source);

            // Example: LowPower is tracked alone under "SystemView|Low Power Mode"; changing a
            // value adds the key, changing it back makes the snapshot equal the baseline again and
            // removes it.
            var changed = false;
            foreach (var key in keys)
            {
                // Add returns true only for a new key, and Remove only for a key that was present.
                // So keySetChanged means the set really changed, in either direction.
                var keySetChanged = hasChanges
                    ? _changedGroupKeys.Add(key)
                    : _changedGroupKeys.Remove(key);
                if (keySetChanged)
                {
                    changed = true;
                }
            }

            // Button state is recomputed only when the key set really changed, not on every
            // property event.
            if (changed)
            {
                UpdateChangedGroupButtonState();
            }
        }

        /// <summary>
        /// A tracked object without a baseline counts as changed.
        /// </summary>
        private bool IsSourceDifferentFromBaseline(INotifyPropertyChanged source)
        {
            if (!_trackedGroupBaselines.TryGetValue(source, out var baseline))
            {
                return true;
            }

            var current = CaptureTrackedSourceState(source);
            return !string.Equals(baseline, current, StringComparison.Ordinal);
        }

        /// <summary>
        /// Compact JSON is enough, since snapshots are only compared for equality.
        /// </summary>
        private static readonly JsonSerializerOptions TrackingSnapshotJsonOptions = new JsonSerializerOptions
        {
            WriteIndented = false
        };

        /// <summary>
        /// Reduces an object graph to primitives, sorted dictionaries and lists before serializing,
        /// so equal states give identical strings regardless of property declaration order. The
        /// visited set uses reference equality, so objects that override Equals are not mistaken
        /// for cycles.
        /// </summary>
        private static string CaptureTrackedSourceState(object source)
        {
            var normalized = CreateSnapshotValue(source, new HashSet<object>(ReferenceEqualityComparer.Instance));
            return JsonSerializer.Serialize(normalized, TrackingSnapshotJsonOptions);
        }

        private static object? CreateSnapshotValue(object? value, HashSet<object> visited)
        {
            if (value == null)
            {
                return null;
            }

            var type = value.GetType();
            // Leaf values are returned as they are and written by the JSON serializer.
            if (type.IsPrimitive || type.IsEnum || value is string || value is decimal || value is DateTime || value is DateTimeOffset || value is TimeSpan || value is Guid)
            {
                return value;
            }

            // Keep collection semantics in snapshot (e.g. SosNumbers = []) so
            // empty vs non-empty states compare correctly.
            if (value is System.Collections.IDictionary dictionary)
            {
                // Dictionary keys are turned into strings and sorted ordinally; a null key becomes
                // an empty string, and two keys with the same text collapse into one, the later
                // entry winning.
                var normalizedDictionary = new SortedDictionary<string, object?>(StringComparer.Ordinal);
                foreach (System.Collections.DictionaryEntry entry in dictionary)
                {
                    var entryKey = entry.Key?.ToString() ?? string.Empty;
                    normalizedDictionary[entryKey] = CreateSnapshotValue(entry.Value, visited);
                }

                return normalizedDictionary;
            }

            // Other enumerables become lists in their own order, so reordering items counts as a
            // change.
            if (value is System.Collections.IEnumerable enumerable && value is not string)
            {
                var normalizedItems = new List<object?>();
                foreach (var item in enumerable)
                {
                    normalizedItems.Add(CreateSnapshotValue(item, visited));
                }

                return normalizedItems;
            }

            // Reference types on the current path are remembered; meeting one again yields
            // "<cycle>" instead of recursing forever.
            if (!type.IsValueType)
            {
                if (!visited.Add(value))
                {
                    return "<cycle>";
                }
            }

            var normalized = new SortedDictionary<string, object?>(StringComparer.Ordinal);

            // Only public instance properties are read, in ordinal name order.
            foreach (var property in type
                .GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                .OrderBy(p => p.Name, StringComparer.Ordinal))
            {
                // Write-only and indexed properties are skipped.
                if (!property.CanRead || property.GetIndexParameters().Length > 0)
                {
                    continue;
                }

                if (property.Name.EndsWith("Tooltip", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                object? propertyValue;
                // A property whose getter throws is left out rather than failing the whole
                // snapshot.
                try
                {
                    propertyValue = property.GetValue(value);
                }
                catch
                {
                    continue;
                }

                normalized[property.Name] = CreateSnapshotValue(propertyValue, visited);
            }

            // Removing the object after its properties are done means one object reachable along
            // two separate branches is snapshotted at each place; only true cycles are cut.
            if (!type.IsValueType)
            {
                visited.Remove(value);
            }

            return normalized;
        }

        private void UpdateChangedGroupButtonState()
        {
            // Both the flag and the label are refreshed together, since the label's notification
            // is only raised here.
            HasChangedGroupCommands = _changedGroupKeys.Count > 0;
            OnPropertyChanged(nameof(SaveChangedButtonText));

            // Some UI state updates arrive while button UIElements are not materialized yet (early startup).
            // Defer width refresh to ensure states are initialized before measuring DesiredSize.
            Dispatcher.BeginInvoke(new Action(UpdateHeaderActionButtonWidths), DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Blank search text shows every item; otherwise an item matches when the keyword occurs,
        /// ignoring case, in its command or its description, e.g. "apn" matches a command
        /// containing "APN".
        /// </summary>
        private bool FilterManualCommandHistory(object obj)
        {
            if (!(obj is ManualCommandHistoryItem item))
            {
                return false;
            }

            var keyword = ManualCommandSearchText?.Trim() ?? string.Empty;
            if (string.IsNullOrEmpty(keyword))
            {
                return true;
            }

            return item.Command.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0 ||
                   (item.Description?.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) ?? -1) >= 0;
        }

        private void LoadManualCommandHistoryFromDisk()
        {
            try
            {
                // A missing file simply leaves the history empty.
                if (!System.IO.File.Exists(_manualCommandHistoryPath))
                {
                    return;
                }

                var json = System.IO.File.ReadAllText(_manualCommandHistoryPath);
                var list = JsonSerializer.Deserialize<List<ManualCommandHistoryStorageItem>>(json) ?? new List<ManualCommandHistoryStorageItem>();

                foreach (var record in list)
                {
                    // Blank commands are skipped, commands are trimmed, counts below 1 are raised
                    // to 1, and a later record with the same command (ignoring case) replaces an
                    // earlier one.
                    if (string.IsNullOrWhiteSpace(record.Command))
                    {
                        continue;
                    }

                    var item = new ManualCommandHistoryItem
                    {
                        Command = record.Command.Trim(),
                        Count = Math.Max(1, record.Count),
                        Description = record.Description ?? string.Empty
                    };
                    // Each item is subscribed before it is mapped, so later description edits get
                    // saved.
                    item.PropertyChanged += ManualHistoryItem_PropertyChanged;
                    _manualCommandMap[item.Command] = item;
                }

                RebuildManualCommandCollection();
            }
            catch (Exception ex)
            {
                // Read or parse errors are logged instead of thrown, so a damaged file does not
                // stop the window from opening.
                AppendLog($"Failed to load manual command history: {ex.Message}");
            }
        }

        /// <summary>
        /// Writes the whole map, sorted by count descending then command, creating the folder if
        /// needed; errors are logged. It runs after each tracked send and after description edits.
        /// </summary>
        private void SaveManualCommandHistoryToDisk()
        {
            try
            {
                var folder = System.IO.Path.GetDirectoryName(_manualCommandHistoryPath);
                if (!string.IsNullOrWhiteSpace(folder))
                {
                    System.IO.Directory.CreateDirectory(folder);
                }

                var records = _manualCommandMap.Values
                    .OrderByDescending(x => x.Count)
                    .ThenBy(x => x.Command, StringComparer.OrdinalIgnoreCase)
                    .Select(x => new ManualCommandHistoryStorageItem
                    {
                        Command = x.Command,
                        Count = x.Count,
                        Description = x.Description ?? string.Empty
                    })
                    .ToList();

                var json = JsonSerializer.Serialize(records, new JsonSerializerOptions
                {
                    WriteIndented = true
                });
                System.IO.File.WriteAllText(_manualCommandHistoryPath, json);
            }
            catch (Exception ex)
            {
                AppendLog($"Failed to save manual command history: {ex.Message}");
            }
        }

        private void RebuildManualCommandCollection()
        {
            // Example: counts 5, 2 and 2 for "X", "b" and "A" give X, A, b; ties sort by command
            // ignoring case, the same order used on disk.
            var sorted = _manualCommandMap.Values
                .OrderByDescending(x => x.Count)
                .ThenBy(x => x.Command, StringComparer.OrdinalIgnoreCase)
                .ToList();

            ManualCommandHistoryItems.Clear();
            foreach (var item in sorted)
            {
                ManualCommandHistoryItems.Add(item);
            }

            // Refreshing reapplies the current search filter to the rebuilt list.
            ManualCommandHistoryView?.Refresh();
        }

        private void ManualHistoryItem_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only description edits are saved here; count changes are saved by
            // TrackManualCommandHistory.
            if (e.PropertyName == "Description")
            {
                SaveManualCommandHistoryToDisk();
            }
        }

        /// <summary>
        /// Exact matches ignoring case return the canonical spelling; otherwise the language part
        /// before the first dash picks that language's default region, and anything else falls back
        /// to en-US. Examples: "zh-TW" gives "zh-CN", "pt-PT" gives "pt-BR", "DE" gives "de-DE",
        /// "nl-NL" gives "en-US".
        /// </summary>
        private static string NormalizeSupportedCulture(string culture)
        {
            if (string.IsNullOrWhiteSpace(culture))
            {
                return "en-US";
            }

            if (string.Equals(culture, "en-US", StringComparison.OrdinalIgnoreCase))
            {
                return "en-US";
            }

            if (string.Equals(culture, "zh-CN", StringComparison.OrdinalIgnoreCase))
            {
                return "zh-CN";
            }

            if (string.Equals(culture, "es-ES", StringComparison.OrdinalIgnoreCase))
            {
                return "es-ES";
            }

            if (string.Equals(culture, "pt-BR", StringComparison.OrdinalIgnoreCase))
            {
                return "pt-BR";
            }

            if (string.Equals(culture, "ar-SA", StringComparison.OrdinalIgnoreCase))
            {
                return "ar-SA";
            }

            if (string.Equals(culture, "fr-FR", StringComparison.OrdinalIgnoreCase))
            {
                return "fr-FR";
            }

            if (string.Equals(culture, "bn-BD", StringComparison.OrdinalIgnoreCase))
            {
                return "bn-BD";
            }

            if (string.Equals(culture, "ru-RU", StringComparison.OrdinalIgnoreCase))
            {
                return "ru-RU";
            }

            if (string.Equals(culture, "ur-PK", StringComparison.OrdinalIgnoreCase))
            {
                return "ur-PK";
            }

            if (string.Equals(culture, "id-ID", StringComparison.OrdinalIgnoreCase))
            {
                return "id-ID";
            }

            if (string.Equals(culture, "de-DE", StringComparison.OrdinalIgnoreCase))
            {
                return "de-DE";
            }

            if (string.Equals(culture, "ja-JP", StringComparison.OrdinalIgnoreCase))
            {
                return "ja-JP";
            }

            if (string.Equals(culture, "tr-TR", StringComparison.OrdinalIgnoreCase))
            {
                return "tr-TR";
            }

            // With no dash, or a dash in first position, the whole string is used as the language
            // code.
            var dashIndex = culture.IndexOf('-');
            var shortCode = dashIndex > 0 ? culture.Substring(0, dashIndex) : culture;
            switch (shortCode.ToLowerInvariant())
            {
                case "en": return "en-US";
                case "zh": return "zh-CN";
                case "es": return "es-ES";
                case "pt": return "pt-BR";
                case "ar": return "ar-SA";
                case "fr": return "fr-FR";
                case "bn": return "bn-BD";
                case "ru": return "ru-RU";
                case "ur": return "ur-PK";
                case "id": return "id-ID";
                case "de": return "de-DE";
                case "ja": return "ja-JP";
                case "tr": return "tr-TR";
                default: return "en-US";
            }
        }

        private void UpdateWindowTitle()
        {
            // Keep UI title consistent; show runtime/build version from assembly metadata.
            var baseTitle = !string.IsNullOrWhiteSpace(_brandingAppTitle)
                ? _brandingAppTitle!
                : L("xaml.iopgps_configurator");
            // Title is the branding title or the localized default, then a space and the
            // application version.
            this.Title = baseTitle + " " + GetApplicationVersion();
        }

        private static string GetApplicationVersion()
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            var informationalVersion = assembly
                .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
                ?.InformationalVersion;

            if (!string.IsNullOrWhiteSpace(informationalVersion))
            {
                return informationalVersion!;
            }

            return assembly.GetName().Version?.ToString() ?? "0.0.0.0";
        }

        private void LanguageSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(SelectedLanguageCode))
            {
                return;
            }

            // No work is done when the normalized choice equals the active culture, which also
            // ends the extra selection change caused by writing the normalized code back.
            var normalized = NormalizeSupportedCulture(SelectedLanguageCode);
            var currentCulture = Localization.LocalizationService.Instance.CurrentCulture;
            if (string.Equals(currentCulture, normalized, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            Localization.LocalizationService.Instance.SetCulture(normalized);
            SelectedLanguageCode = normalized;

            // Texts that were computed into plain strings are rebuilt here, since they do not
            // follow the culture change on their own.
            _configLoadProgressPrefix = L("mw.config_loading");
            OnPropertyChanged(nameof(ConfigLoadProgressText));

            UpdateDeviceStatus();
            UpdateDeviceStatusPanel();
            UpdateWindowTitle();
            UpdateLogToggleUi();

            // ApplyLocalization may change display properties of tracked settings objects;
            // suppression keeps those changes from marking groups dirty.
            _suppressChangedGroupTracking = true;
            try
            {
                AppRootSettings.Instance.ApplyLocalization();
            }
            finally
            {
                _suppressChangedGroupTracking = false;
            }

            // Refit waits until the new-language texts have been laid out.
            Dispatcher.BeginInvoke(new Action(UpdateHeaderActionButtonWidths), DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Gives all five header buttons one common width: the widest unconstrained text, at least
        /// 96, capped by the available header space, then clamped to 96..260. Example: widest 180,
        /// available 500, Save Changed shown: (500 - 4 * 2) / 3 = 164, so each button is 164 wide.
        /// </summary>
        private void UpdateHeaderActionButtonWidths()
        {
            var buttons = new[] { LoadFromFileBtn, LoadFromDeviceBtn, SaveToFileBtn, SendToDeviceBtn, SaveChangedBtn };
            // Returns when any named button does not exist yet.
            if (buttons.Any(b => b == null))
            {
                return;
            }

            var requiredWidth = HeaderButtonMinWidth;

            // Measure unconstrained width so long-language text (e.g. Arabic) is never over-wrapped.
            foreach (var button in buttons)
            {
                var previousWidth = button.Width;
                button.Width = double.NaN;
                button.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                requiredWidth = Math.Max(requiredWidth, button.DesiredSize.Width);
                // The old width is put back after measuring; the final width is assigned to every
                // button below.
                button.Width = previousWidth;
            }

            var availableWidth = GetAvailableHeaderButtonsWidth();
            // A value of -1 or below zero means the header has not been measured or has no room
            // left, and the fit cap is skipped.
            if (availableWidth > 0)
            {
                // The divisor is 3 when SaveChangedBtn is visible and 2 otherwise.
                var visibleCount = SaveChangedBtn.Visibility == Visibility.Visible ? 3 : 2;
                // The fit cap never drops below the minimum width, however narrow the header is.
                var maxWidthForFit = Math.Max(
                    HeaderButtonMinWidth,
                    (availableWidth - (HeaderButtonColumnGap * (visibleCount - 1))) / visibleCount);

                requiredWidth = Math.Min(requiredWidth, maxWidthForFit);
            }

            requiredWidth = Math.Max(
                HeaderButtonMinWidth,
                Math.Min(requiredWidth, HeaderButtonMaxWidth));

            foreach (var button in buttons)
            {
                button.Width = requiredWidth;
            }
        }

        private double GetAvailableHeaderButtonsWidth()
        {
            // Returns -1 until the dock panel has a measured width.
            if (TopBannerDockPanel == null || TopBannerDockPanel.ActualWidth <= 0)
            {
                return -1;
            }

            double rightWidth = 0;
            if (LanguageStatusBorder != null)
            {
                rightWidth += LanguageStatusBorder.ActualWidth;
            }

            if (DeviceStatusBorder != null)
            {
                rightWidth += DeviceStatusBorder.ActualWidth;
            }

            if (NotificationPanel != null && NotificationPanel.Visibility == Visibility.Visible)
            {
                rightWidth += NotificationPanel.ActualWidth;
            }

            double leftWidth = 0;
            if (TopBannerLogoPanel != null)
            {
                leftWidth += TopBannerLogoPanel.ActualWidth;
            }

            // Reserve a small margin to avoid snapping right after window resize.
            const double safetyMargin = 90;
            // Example: 1200 wide, logo 150, language and device status 300 together, no banner:
            // 1200 - 150 - 300 - 90 = 660.
            return TopBannerDockPanel.ActualWidth - leftWidth - rightWidth - safetyMargin;
        }

        // 禁用UI控件
        public void DisableUIForConfigLoad()
        {
            // The flag is set first so handlers that check it refuse work; then navigation, file
            // and log controls and the content area are disabled and the wait cursor shown.
            // EnableUIAfterConfigLoad undoes each step.
            _isConfigLoading = true;

            // 禁用导航按钮
            Button[] navButtons = {
            DashboardBtn, SystemBtn, GPRSBtn, SMSSettingsBtn, AlarmSettingsBtn,
            DataAcquisitionBtn, CustomCommandViewBtn, FP_CommandBatchViewBtn, FP_DownloadBatchViewBtn
             };
            foreach (var btn in navButtons)
            {
                btn.IsEnabled = false;
                btn.Opacity = 0.98;
            }

            // 禁用文件操作按钮
            Button[] fileButtons = { LoadFromFileBtn, LoadFromDeviceBtn, SaveToFileBtn, SendToDeviceBtn, SaveChangedBtn };
            foreach (var btn in fileButtons)
            {
                // File buttons are null-checked here, navigation buttons are not.
                if (btn != null)
                {
                    btn.IsEnabled = false;
                    btn.Opacity = 0.98;
                }
            }

            // 禁用日志相关控件
            BtnSaveLog.IsEnabled = false;
            BtnClearLog.IsEnabled = false;
            TglShowLog.IsEnabled = false;

            // 禁用主内容面板
            MainContentPanel.IsEnabled = false;

            // 更改鼠标光标为等待状态
            Cursor = Cursors.Wait;
        }

        // 启用UI控件
        public void EnableUIAfterConfigLoad()
        {
            // Called from LoadFromDevice_Click's finally block, so the controls come back on
            // success and on failure.
            _isConfigLoading = false;

            // 启用导航按钮
            Button[] navButtons = {
            DashboardBtn, SystemBtn, GPRSBtn, SMSSettingsBtn, AlarmSettingsBtn,
            DataAcquisitionBtn, CustomCommandViewBtn, FP_CommandBatchViewBtn, FP_DownloadBatchViewBtn
             };
            foreach (var btn in navButtons)
            {
                btn.IsEnabled = true;
                btn.Opacity = 1.0;
            }

            // 启用文件操作按钮
            Button[] fileButtons = { LoadFromFileBtn, LoadFromDeviceBtn,SaveToFileBtn, SendToDeviceBtn, SaveChangedBtn };
            foreach (var btn in fileButtons)
            {
                if (btn != null)
                {
                    btn.IsEnabled = true;
                    btn.Opacity = 1.0;
                }
            }

            // 启用日志相关控件
            BtnSaveLog.IsEnabled = true;
            BtnClearLog.IsEnabled = true;
            TglShowLog.IsEnabled = true;

            // 启用主内容面板
            MainContentPanel.IsEnabled = true;

            // 恢复默认光标
            Cursor = Cursors.Arrow;
        }

        public void ShowConfigLoadProgressNotification()
        {
            // Like the send counter, this takes over the banner and stops the auto-hide timer;
            // LoadFromDevice_Click resets the step to 0 just before calling it.
            NotificationText.Text = ConfigLoadProgressText;
            NotificationPanel.Background = new SolidColorBrush(Color.FromRgb(0, 120, 215));
            NotificationPanel.Visibility = Visibility.Visible;
            _isConfigLoadProgressActive = true;
            _notificationTimer?.Stop();
        }

        public void UpdateConfigLoadProgress(int newCurrentStep)
        {
            // Accepts steps from 0 to the configured total; the bound text always updates, the
            // banner only while config progress owns it.
            if (newCurrentStep >= 0 && newCurrentStep <= AppRootSettings.Instance.ConfigLoadTotalSteps)
            {
                _configLoadCurrentStep = newCurrentStep;
                OnPropertyChanged(nameof(ConfigLoadProgressText));
                if (_isConfigLoadProgressActive)
                {
                    NotificationText.Text = ConfigLoadProgressText;
                }
            }
        }

        public void HideConfigLoadProgressNotification()
        {
            // Acts only while config progress owns the banner; the step goes back to 0 for the
            // next load.
            if (_isConfigLoadProgressActive)
            {
                NotificationPanel.Visibility = Visibility.Collapsed;
                _isConfigLoadProgressActive = false;
                _configLoadCurrentStep = 0;
                OnPropertyChanged(nameof(ConfigLoadProgressText));
            }
        }
        private void SerialPortManager_DeviceConnectionStatusChanged(object? sender, EventArgs e)
        {
            // 调用相同的处理函数
            UpdateDeviceStatus();
        }
        // 统一的设备状态更新逻辑
        private void UpdateDeviceStatus()
        {
            // Connected requires an open port object, its IsOpen flag and non-null port info
            // together; the header and the bottom bar are both written from that one decision.
            var currentInfo = LanmeLia.Services.SerialPortManager.CurrentPortInfo;

            // 双重验证：既要检查端口状态，也要检查是否有有效的设备信息
            bool isConnected = LanmeLia.Services.SerialPortManager.CurrentOpenPort != null &&
                              LanmeLia.Services.SerialPortManager.CurrentOpenPort.IsOpen &&
                              currentInfo != null;

            ConnectedPortCount = isConnected ? 1 : 0;

            if (isConnected)
            {
                // Example: description "  USB Serial  " shows as "Device: Connected [USB Serial]";
                // a blank one shows "Unknown Device".
                var deviceName = string.IsNullOrWhiteSpace(currentInfo!.Description) ? "Unknown Device" : currentInfo.Description.Trim();

                // 左上角
                DeviceConnectionStatus = L("mw.connected");
                // An empty IMEI or the text "Unknown" shows the localized unknown text instead of
                // the value; the version below follows the same rule.
                DeviceImei = string.IsNullOrEmpty(currentInfo.Imei) || currentInfo.Imei == "Unknown"
                ? L("mw.imei_unknown") : L("mw.imei_value", currentInfo.Imei);

                // 底部栏
                DisplayDeviceStatus = "Device: Connected [" + deviceName + "]";
                DisplayImei = string.IsNullOrEmpty(currentInfo.Imei) || currentInfo.Imei == "Unknown"
                ? L("mw.imei_unknown") : L("mw.imei_value", currentInfo.Imei);

                DisplayVersion = string.IsNullOrEmpty(currentInfo.Version) || currentInfo.Version == "Unknown"
                ? L("mw.version_unknown") : L("mw.version_value", currentInfo.Version);
            }
            else
            {
                // 左上角
                DeviceConnectionStatus = L("mw.not_connected");
                // Disconnected: every status text returns to its localized "none" or "not
                // connected" form.
                DeviceImei = L("mw.imei_none");

                // 底部栏
                DisplayDeviceStatus = L("mw.device_not_connected");
                DisplayImei = L("mw.imei_none");
                DisplayVersion = L("mw.version_none");
            }
        }

        /// <summary>
        /// Unlike UpdateDeviceStatus, this checks the Status text; it writes the properties the
        /// labels are bound to, so the bindings stay in place.
        /// </summary>
        private void UpdateDeviceStatusPanel()
        {
            // Calls from other threads are re-posted to the UI thread at Background priority and
            // return at once.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(UpdateDeviceStatusPanel), System.Windows.Threading.DispatcherPriority.Background);
                return;
            }

            var currentInfo = LanmeLia.Services.SerialPortManager.CurrentPortInfo;
            // Here the IMEI and version are formatted as they are, with no substitution for
            // "Unknown".
            if (currentInfo != null && currentInfo.Status == "Connected")
            {
                var deviceName = string.IsNullOrWhiteSpace(currentInfo.Description) ? "Unknown Device" : currentInfo.Description.Trim();
                DisplayDeviceStatus = "Device: Connected [" + deviceName + "]";
                // IMEI处理
                DisplayImei = L("mw.imei_value", currentInfo.Imei);

                // 版本处理
                DisplayVersion = L("mw.version_value", currentInfo.Version);
            }
            else
            {
                DisplayDeviceStatus = L("mw.device_not_connected");
                DisplayImei = L("mw.imei_none");
                DisplayVersion = L("mw.version_none");
            }
        }

        private void UpdateDeviceStatus(object? sender, EventArgs e)
        {
            // Adapter so PortOpened and PortClosed can share the parameterless update.
            UpdateDeviceStatus();
        }

        private void SerialPortManager_PortOpened(object? sender, EventArgs e)
        {
            // Port events may arrive off the UI thread; the handler re-posts itself with the same
            // arguments.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => SerialPortManager_PortOpened(sender, e)),
                    System.Windows.Threading.DispatcherPriority.Background);
                return;
            }

            AppendLog(L("mw.log_port_opened", Services.SerialPortManager.CurrentPortInfo?.PortName));
            AppendLog(L("mw.log_model_resolved", LanmeLia.Services.SerialPortManager.CurrentDeviceModel));
            // Applies the model the manager reports for the open port.
            RefreshDeviceUiConfiguration();
        }

        private void SerialPortManager_PortClosed(object? sender, EventArgs e)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => SerialPortManager_PortClosed(sender, e)),
                    System.Windows.Threading.DispatcherPriority.Background);
                return;
            }

            // On close, unsaved edits are discarded by reloading saved settings, and the UI
            // configuration is forced to the Unknown model.
            AppendLog(L("mw.log_port_closed", LanmeLia.Services.SerialPortManager.CurrentPortInfo?.PortName ?? L("mw.unknown")));
            DiscardPendingChangesAfterPortClosed();
            // Passing "Unknown" makes the closed-state configuration apply whether or not the
            // manager still reports an open port.
            RefreshDeviceUiConfiguration("Unknown");
            // 只要当前在 DeviceDetailPage 就跳回 dashboard
            if (MainContentPanel.Content is LanmeLia.Controls.DeviceDetailPage)
            {
                // The new dashboard lists the ports when it loads.
                SetMainContent(new DashboardView());
                ResetNavButtons();
                // The dashboard button is marked selected by hand, since no navigation click
                // happened.
                DashboardBtn.Style = (Style)FindResource("SelectedNavButtonStyle");
                ShowNotification("Device disconnected. Returned to Dashboard.");
                AppendLog("Device disconnected while on detail page. Navigated to Dashboard and refreshed ports.");
            }
        }

        private void DiscardPendingChangesAfterPortClosed()
        {
            // Reloads the saved settings file into the existing settings instance, so bindings
            // keep the same root object.
            var settingsPath = AppRootSettings.SettingsFilePath;

            _suppressChangedGroupTracking = true;
            try
            {
                var reloadedSettings = AppRootSettings.LoadFromJson(settingsPath);
                AppRootSettings.Instance.UpdateFromLoadedInstance(reloadedSettings);
                // Tracking is rebuilt because the reload may have replaced the tracked objects;
                // the new baselines equal the saved state.
                InitializeChangedGroupTracking();

                // Publish a single reset event after all source mutations are complete.
                _changedGroupKeys.Clear();
                UpdateChangedGroupButtonState();

                AppendLog("Port closed: discarded pending changes and restored saved configuration.");
            }
            catch (Exception reloadEx)
            {
                // If the reload fails, the error is logged and edits and dirty keys stay as they
                // were; suppression is still lifted in finally.
                AppendLog($"Failed to discard pending changes on port close: {reloadEx.Message}");
            }
            finally
            {
                _suppressChangedGroupTracking = false;
            }
        }

        private void Window_Closed(object? sender, EventArgs e)
        {
            // Removes four of the port handlers; removing a handler that is not attached has no
            // effect.
            LanmeLia.Services.SerialPortManager.PortOpened -= UpdateDeviceStatus;
            LanmeLia.Services.SerialPortManager.PortClosed -= UpdateDeviceStatus;
            LanmeLia.Services.SerialPortManager.PortOpened -= SerialPortManager_PortOpened;
            LanmeLia.Services.SerialPortManager.PortClosed -= SerialPortManager_PortClosed;
        }

        private void InitializeLogPanelVisibility()
        {
            // Applies the saved setting directly, without the window-width check or saving it back
            // as SetLogPanelVisibility would.
            var visible = AppRootSettings.Instance.LogPanelVisible;

            if (visible)
            {
                // 显示日志面板 - 优化恢复逻辑
                LogSplitter.Visibility = Visibility.Visible;
                LogPanel.Visibility = Visibility.Visible;

                // 直接使用保存的宽度，不进行额外计算
                LogPanelColumn.Width = new GridLength(lastLogWidth, GridUnitType.Pixel);
                isLogHidden = false;
            }
            else
            {
                // 隐藏日志面板
                LogSplitter.Visibility = Visibility.Collapsed;
                LogPanel.Visibility = Visibility.Collapsed;

                // 调整Grid.Columns，将日志面板列的宽度设置为0
                LogPanelColumn.Width = new GridLength(0);
                isLogHidden = true;
            }

            // A freshly applied state is never treated as auto-hidden.
            _logPanelAutoHidden = false;

            UpdateLogToggleUi();
            // The log entry is only kept when the panel is visible, because AppendLog drops
            // entries while it is hidden.
            AppendLog(L("mw.log_visibility_toggled", visible ? L("xaml.on") : L("xaml.off")));
        }

        private void MainWindow_KeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+F first shows the log if hidden, then opens the search box.
            if (e.Key == Key.F && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                EnsureLogPanelVisible();
                OpenLogSearchPanel();
                e.Handled = true;
                return;
            }

            if (e.Key == Key.L && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                if (isFirstCtrlL)
                {
                    ShowFirstTimeNotification();
                    isFirstCtrlL = false;
                }

                // Passing isLogHidden as the target toggles the panel: hidden becomes shown and
                // shown becomes hidden.
                SetLogPanelVisibility(isLogHidden, focusCustomCommand: true, userInitiated: true);
                e.Handled = true;
            }
        }

        private void EnsureLogPanelVisible()
        {
            if (!isLogHidden)
            {
                return;
            }

            // Shown as a non-user change, so the saved visibility setting is not changed.
            SetLogPanelVisibility(true, userInitiated: false);
        }

        private void SetLogPanelVisibility(bool visible, bool focusCustomCommand = false, bool userInitiated = false)
        {
            // Showing is refused below the minimum window width; a message is logged only for user
            // actions.
            if (visible && Width < MinWindowWidthForLogPanel)
            {
                if (userInitiated)
                {
                    AppendLog(L("mw.log_panel_hidden", Width));
                }
                return;
            }

            if (visible)
            {
                LogSplitter.Visibility = Visibility.Visible;
                LogPanel.Visibility = Visibility.Visible;
                LogPanelColumn.Width = new GridLength(lastLogWidth, GridUnitType.Pixel);
                isLogHidden = false;
            }
            else
            {
                // The current width is remembered before collapsing, so the next show restores it.
                if (LogPanelColumn.Width.Value > 0)
                {
                    lastLogWidth = LogPanelColumn.Width.Value;
                }

                LogSplitter.Visibility = Visibility.Collapsed;
                LogPanel.Visibility = Visibility.Collapsed;
                LogPanelColumn.Width = new GridLength(0);
                isLogHidden = true;
            }

            // User actions save the choice and cancel the auto-hidden state; automatic changes
            // leave both alone.
            if (userInitiated)
            {
                _logPanelAutoHidden = false;
                LanmeLia.Models.AppRootSettings.Instance.LogPanelVisible = visible;
            }

            UpdateLogToggleUi();

            if (visible && focusCustomCommand)
            {
                // Focus is posted at Input priority so it runs after the panel has become visible.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (TxtCustomCommand != null && TxtCustomCommand.IsVisible)
                    {
                        TxtCustomCommand.Focus();
                        TxtCustomCommand.SelectAll();
                    }
                }), DispatcherPriority.Input);
            }
        }

        private void UpdateLogToggleUi()
        {
            // Single source of truth: TglShowLog state drives header log visibility.
            var isVisible = !isLogHidden;

            // The toggle button and the header property are both set from isLogHidden.
            if (TglShowLog != null)
            {
                TglShowLog.IsChecked = isVisible;
            }

            _isUpdatingLogToggleUi = true;
            try
            {
                IsHeaderLogVisible = isVisible;
            }
            finally
            {
                _isUpdatingLogToggleUi = false;
            }
        }

        private void BtnManualCommandHistoryToggle_Click(object sender, RoutedEventArgs e)
        {
            // The arrow glyphs of both buttons are set directly here, in addition to the bound
            // properties.
            IsManualHistoryOpen = !IsManualHistoryOpen;
            if (IsManualHistoryOpen)
            {
                // Exclusive: opening history closes com-tool panel.
                IsComToolOpen = false;
                SettingsBtnUnderMenu.Content = "<";
            }

            BtnManualCommandHistoryToggle.Content = IsManualHistoryOpen ? ">" : "<";
        }

        private static T? FindVisualParent<T>(DependencyObject? child) where T : DependencyObject
        {
            // Walks up the visual tree starting with the element itself; returns null when no
            // ancestor has the type.
            while (child != null)
            {
                if (child is T typed) return typed;
                child = VisualTreeHelper.GetParent(child);
            }
            return null;
        }

        private void ManualCommandHistoryGrid_PreviewMouseLeftButtonDown(object? sender, MouseButtonEventArgs e)
        {
            var clickedCell = FindVisualParent<DataGridCell>(e.OriginalSource as DependencyObject);
            var clickedRow = FindVisualParent<DataGridRow>(e.OriginalSource as DependencyObject);

            // A click on a row outside any cell copies that row's command into the input.
            if (clickedCell == null)
            {
                _isEditingHistoryDescriptionCell = false;
                if (clickedRow?.Item is ManualCommandHistoryItem blankAreaItem)
                {
                    ApplyManualHistoryCommandToInput(blankAreaItem);
                }
                return;
            }

            // The column is recognized by its SortMemberPath, the same test the other grid
            // handlers use.
            _isEditingHistoryDescriptionCell = string.Equals(clickedCell.Column?.SortMemberPath, "Description", StringComparison.Ordinal);

            // A click on a description cell selects the row and starts editing at once, then
            // returns so the command is not copied into the input.
            if (_isEditingHistoryDescriptionCell && sender is DataGrid dg)
            {
                if (clickedCell.DataContext != null)
                {
                    dg.SelectedItem = clickedCell.DataContext;
                }

                dg.CurrentCell = new DataGridCellInfo(clickedCell);
                if (!clickedCell.IsEditing)
                {
                    dg.BeginEdit(e);
                }
                return;
            }

            // Clicks on other cells copy the command into the input.
            if (clickedCell.DataContext is ManualCommandHistoryItem item)
            {
                ApplyManualHistoryCommandToInput(item);
            }
        }

        private void ManualCommandHistoryGrid_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            // Skipped during description editing, so selecting the row being edited does not copy
            // its command.
            if (_isEditingHistoryDescriptionCell)
            {
                return;
            }

            if (sender is DataGrid dg && dg.SelectedItem is ManualCommandHistoryItem item)
            {
                ApplyManualHistoryCommandToInput(item);
                // Selection is cleared afterwards so choosing the same row again raises a new
                // selection change.
                dg.SelectedItem = null;
            }
        }

        private void ApplyManualHistoryCommandToInput(ManualCommandHistoryItem item)
        {
            TxtCustomCommand.Text = item.Command;
            TxtCustomCommand.Focus();
            // Caret goes to the end of the copied command.
            TxtCustomCommand.CaretIndex = TxtCustomCommand.Text.Length;
        }

        private void ManualCommandHistoryGrid_PreviewKeyDown(object? sender, KeyEventArgs e)
        {
            if (!(sender is DataGrid grid))
            {
                return;
            }

            // Only Up and Down inside the description column are handled; other keys keep their
            // default grid behavior.
            if (e.Key != Key.Up && e.Key != Key.Down)
            {
                return;
            }

            var isDescriptionColumnFocused = string.Equals(
                grid.CurrentCell.Column?.SortMemberPath,
                "Description",
                StringComparison.Ordinal);
            if (!isDescriptionColumnFocused)
            {
                return;
            }

            var currentItem = grid.CurrentItem ?? grid.SelectedItem;
            if (currentItem == null)
            {
                return;
            }

            var currentIndex = grid.Items.IndexOf(currentItem);
            if (currentIndex < 0)
            {
                return;
            }

            // Example: editing row 2 of 5 and pressing Down moves to row 3; Up on the first row or
            // Down on the last does nothing.
            var targetIndex = e.Key == Key.Up ? currentIndex - 1 : currentIndex + 1;
            if (targetIndex < 0 || targetIndex >= grid.Items.Count)
            {
                return;
            }

            if (!(grid.Items[targetIndex] is ManualCommandHistoryItem targetItem))
            {
                return;
            }

            // The cell and then the row are committed so the text being edited is stored before
            // editing moves.
            grid.CommitEdit(DataGridEditingUnit.Cell, true);
            grid.CommitEdit(DataGridEditingUnit.Row, true);

            var descriptionColumn = grid.Columns.FirstOrDefault(c =>
                string.Equals(c.SortMemberPath, "Description", StringComparison.Ordinal));
            if (descriptionColumn == null)
            {
                return;
            }

            // The flag is set before the selection changes so SelectionChanged does not copy the
            // target command into the input.
            _isEditingHistoryDescriptionCell = true;
            grid.SelectedItem = targetItem;
            grid.CurrentCell = new DataGridCellInfo(targetItem, descriptionColumn);
            grid.ScrollIntoView(targetItem, descriptionColumn);
            grid.BeginEdit();
            e.Handled = true;
        }

        private void ManualCommandHistoryGrid_BeginningEdit(object? sender, DataGridBeginningEditEventArgs e)
        {
            // Only description edits record the old text; any other column clears it.
            if (!string.Equals(e.Column?.SortMemberPath, "Description", StringComparison.Ordinal))
            {
                _manualHistoryDescBeforeEdit = string.Empty;
                return;
            }

            if (e.Row?.Item is ManualCommandHistoryItem item)
            {
                _manualHistoryDescBeforeEdit = item.Description ?? string.Empty;
            }
            else
            {
                _manualHistoryDescBeforeEdit = string.Empty;
            }
        }

        private void ManualCommandHistoryGrid_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
        {
            // A save is queued at Background priority for every ending edit, so it runs after the
            // edited text has reached the item.
            _isEditingHistoryDescriptionCell = false;

            Dispatcher.BeginInvoke(new Action(SaveManualCommandHistoryToDisk), DispatcherPriority.Background);

            // Cancelled edits and other columns show nothing; a committed description that differs
            // from the text at edit start shows a short notice.
            if (e.EditAction != DataGridEditAction.Commit)
            {
                return;
            }

            if (!string.Equals(e.Column?.SortMemberPath, "Description", StringComparison.Ordinal))
            {
                return;
            }

            var editingText = (e.EditingElement as TextBox)?.Text ?? string.Empty;
            var changed = !string.Equals(_manualHistoryDescBeforeEdit, editingText, StringComparison.Ordinal);

            if (changed)
            {
                ShowNotification(L("mw.desc_saved"));
            }
        }

        private void TrackManualCommandHistory(string customCommand)
        {
            if (string.IsNullOrWhiteSpace(customCommand))
            {
                return;
            }

            // Repeats increment the count; because the map ignores case, the casing of the first
            // use is kept.
            if (_manualCommandMap.TryGetValue(customCommand, out var existing))
            {
                existing.Count += 1;
            }
            else
            {
                var item = new ManualCommandHistoryItem
                {
                    Command = customCommand,
                    Count = 1,
                    Description = string.Empty
                };
                item.PropertyChanged += ManualHistoryItem_PropertyChanged;
                _manualCommandMap[customCommand] = item;
            }

            // The list is re-sorted and the file saved after every tracked command.
            RebuildManualCommandCollection();
            SaveManualCommandHistoryToDisk();
        }

        private void OpenLogSearchPanel()
        {
            LogSearchPanel.Visibility = Visibility.Visible;
            TxtLogSearch.Focus();
            TxtLogSearch.SelectAll();
            // Existing search text is applied again as soon as the box opens.
            RefreshLogSearchHighlights();
        }

        private void CloseLogSearchPanel()
        {
            LogSearchPanel.Visibility = Visibility.Collapsed;
            // Closing removes all highlights and match state and moves focus back to the command
            // input.
            ClearLogSearchHighlights();
            _logSearchMatches.Clear();
            _currentLogSearchIndex = -1;
            UpdateLogSearchStatus();
            TxtCustomCommand.Focus();
        }

        private void TxtLogSearch_TextChanged(object? sender, TextChangedEventArgs e)
        {
            RefreshLogSearchHighlights();
        }

        private void TxtLogSearch_KeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Enter goes to the next match, Shift+Enter to the previous one.
                var backward = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
                NavigateLogSearch(backward ? -1 : 1);
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Escape)
            {
                CloseLogSearchPanel();
                e.Handled = true;
            }
        }

        private void BtnLogSearchPrev_Click(object? sender, RoutedEventArgs e)
        {
            NavigateLogSearch(-1);
        }

        private void BtnLogSearchNext_Click(object? sender, RoutedEventArgs e)
        {
            NavigateLogSearch(1);
        }

        private void BtnLogSearchClose_Click(object? sender, RoutedEventArgs e)
        {
            CloseLogSearchPanel();
        }

        private void RefreshLogSearchHighlights()
        {
            ClearLogSearchHighlights();
            _logSearchMatches.Clear();
            _currentLogSearchIndex = -1;

            var keyword = TxtLogSearch.Text?.Trim() ?? string.Empty;
            // Fewer than three characters after trimming clears the search and shows "0/0".
            if (keyword.Length < 3)
            {
                UpdateLogSearchStatus();
                return;
            }

            var navigator = TxtLog.Document.ContentStart;
            // Walks the log document run by run, searching each text run for the keyword while
            // ignoring case.
            while (navigator != null && navigator.CompareTo(TxtLog.Document.ContentEnd) < 0)
            {
                if (navigator.GetPointerContext(LogicalDirection.Forward) == TextPointerContext.Text)
                {
                    var runText = navigator.GetTextInRun(LogicalDirection.Forward);
                    var offset = 0;
                    // The offset moves past each match, so matches never overlap: searching "aaa"
                    // in "aaaa" finds one match, at 0.
                    while ((offset = runText.IndexOf(keyword, offset, StringComparison.OrdinalIgnoreCase)) >= 0)
                    {
                        // Positions are counted from the start of the current run.
                        var start = navigator.GetPositionAtOffset(offset);
                        var end = start?.GetPositionAtOffset(keyword.Length);
                        if (start != null && end != null)
                        {
                            _logSearchMatches.Add(new TextRange(start, end));
                        }

                        offset += keyword.Length;
                    }
                }

                navigator = navigator.GetNextContextPosition(LogicalDirection.Forward);
            }

            foreach (var match in _logSearchMatches)
            {
                match.ApplyPropertyValue(TextElement.BackgroundProperty, _logSearchHighlightBrush);
            }

            // The first match becomes current and is scrolled into view.
            if (_logSearchMatches.Count > 0)
            {
                _currentLogSearchIndex = 0;
                FocusCurrentLogSearchMatch();
            }

            UpdateLogSearchStatus();
        }

        private void ClearLogSearchHighlights()
        {
            // Setting a transparent background over the whole document removes every earlier
            // highlight.
            var full = new TextRange(TxtLog.Document.ContentStart, TxtLog.Document.ContentEnd);
            full.ApplyPropertyValue(TextElement.BackgroundProperty, Brushes.Transparent);
        }

        private void NavigateLogSearch(int step)
        {
            if (_logSearchMatches.Count == 0)
            {
                return;
            }

            // Wraps both ways; adding the count before the modulo keeps the result non-negative,
            // e.g. index 0, step -1, 5 matches: (0 - 1 + 5) % 5 = 4.
            _currentLogSearchIndex = (_currentLogSearchIndex + step + _logSearchMatches.Count) % _logSearchMatches.Count;
            FocusCurrentLogSearchMatch();
            UpdateLogSearchStatus();
        }

        private void FocusCurrentLogSearchMatch()
        {
            if (_currentLogSearchIndex < 0 || _currentLogSearchIndex >= _logSearchMatches.Count)
            {
                return;
            }

            // All matches are repainted with the normal highlight before the current one gets the
            // stronger brush, so only one match stands out.
            foreach (var match in _logSearchMatches)
            {
                match.ApplyPropertyValue(TextElement.BackgroundProperty, _logSearchHighlightBrush);
            }

            var current = _logSearchMatches[_currentLogSearchIndex];
            current.ApplyPropertyValue(TextElement.BackgroundProperty, _logSearchCurrentBrush);

            // The current match is also selected and its paragraph brought into view.
            TxtLog.Selection.Select(current.Start, current.End);
            current.Start.Paragraph?.BringIntoView();
        }

        private void UpdateLogSearchStatus()
        {
            if (_logSearchMatches.Count == 0)
            {
                TxtLogSearchStatus.Text = "0/0";
                return;
            }

            // Shown one-based, e.g. index 0 of 7 matches reads "1/7".
            TxtLogSearchStatus.Text = $"{_currentLogSearchIndex + 1}/{_logSearchMatches.Count}";
        }

        /// <summary>
        /// A log column wider than 390 is capped at the window width minus the 180 navigation
        /// column, the 5 splitter and the content column's MinWidth of 200, never below 390. That
        /// width is then saved.
        /// </summary>
        private void MainWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // 如果日志面板当前可见，调整其宽度
            if (!isLogHidden)
            {
                // 计算合适的新宽度，假设左侧导航栏宽度固定
                double newWindowWidth = this.Width;

                // 设置最小宽度限制
                double newMaxWidth = Math.Max(390, newWindowWidth - 180 - 5 - 200); // 5是分割条宽度
                // Example: window 700 gives max(390, 700 - 385) = 390, so a 450 column is cut to
                // 390; window 1200 gives 815, so a 900 column is cut to 815.
                if (LogPanelColumn.Width.Value > newMaxWidth)
                {
                    LogPanelColumn.Width = new GridLength(newMaxWidth, GridUnitType.Pixel);
                    lastLogWidth = newMaxWidth;
                }
            }
        }

        private void MainWindow_SizeChangedForLogPanel(object sender, SizeChangedEventArgs e)
        {
            // Crossing below the minimum width hides the panel and marks it auto-hidden; growing
            // back restores it only if it was auto-hidden.
            if (e.NewSize.Width < MinWindowWidthForLogPanel && !isLogHidden)
            {
                // 记录当前最后的宽度
                lastLogWidth = LogPanelColumn.Width.Value;
                SetLogPanelVisibility(false, userInitiated: false);
                // The flag is set after the call, since SetLogPanelVisibility only clears it for
                // user actions.
                _logPanelAutoHidden = true;
                AppendLog(L("mw.log_panel_hidden", e.NewSize.Width));
            }
            else if (e.NewSize.Width >= MinWindowWidthForLogPanel && isLogHidden && _logPanelAutoHidden)
            {
                SetLogPanelVisibility(true, userInitiated: false);
                _logPanelAutoHidden = false;
            }
        }
        private void ShowFirstTimeNotification()
        {
            // Uses its own five-second timer rather than the shared three-second one; the banner
            // keeps whatever background it last had.
            NotificationText.Text = L("mw.open_log_shortcut");
            NotificationPanel.Visibility = Visibility.Visible;

            // 5秒后隐藏提示
            System.Timers.Timer timer = new System.Timers.Timer(5000);
            // System.Timers.Timer raises Elapsed on a pool thread, so hiding the banner is
            // marshalled through Dispatcher.Invoke.
            timer.Elapsed += (s, args) =>
            {
                Dispatcher.Invoke(() =>
                {
                    NotificationPanel.Visibility = Visibility.Collapsed;
                });
                timer.Stop();
            };
            timer.Start();
        }

        public void AppendLog(string message)
        {
            if (string.IsNullOrEmpty(message))
                return;

            // The timestamp is taken when AppendLog is called, not when the line is added to the
            // document.
            string logEntry = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}";

            // The append is posted to the UI dispatcher, so worker loops can call AppendLog
            // directly.
            TxtLog.Dispatcher.BeginInvoke(new Action(() =>
            {
                lock (_logLock)
                {
                    // 只在日志面板可见时才添加日志
                    if (LogPanel.Visibility != Visibility.Visible)
                    {
                        return;
                    }
                    // 根据消息内容确定颜色
                    Brush textColor;
                    // Lines containing "[Receive]" use the response brush; every other line,
                    // errors included, uses the sent-command brush.
                    if (message.Contains("[Receive]", StringComparison.OrdinalIgnoreCase))
                    {
                        textColor = _responseBrush;
                    }
                    else
                    {
                        textColor = _sentCommandBrush;
                    }

                    // 创建段落并添加到日志
                    Paragraph paragraph = new Paragraph(new Run(logEntry));
                    paragraph.Margin = new Thickness(0);
                    paragraph.Foreground = textColor;

                    TxtLog.Document.Blocks.Add(paragraph);
                    TxtLog.ScrollToEnd();

                    // An open search is rerun so the new line is searched and highlighted too.
                    if (LogSearchPanel.Visibility == Visibility.Visible && !string.IsNullOrWhiteSpace(TxtLogSearch.Text))
                    {
                        RefreshLogSearchHighlights();
                    }
                }
            }), DispatcherPriority.Normal);
        }

        private void BtnSaveLog_Click(object? sender, RoutedEventArgs e)
        {
            AppendLog(L("mw.log_save_started"));

            var saveFileDialog = new Microsoft.Win32.SaveFileDialog
            {
                FileName = L("mw.log_default_filename"),
                DefaultExt = ".txt",
                Filter = L("mw.text_file_filter"),
                // 使用更灵活的路径设置方式
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                OverwritePrompt = true,
                Title = L("mw.save_log_title")
            };

            // The plain text of the log is written to the chosen file and then opened through the
            // shell with its default program; failures are logged and shown in a message box.
            if (saveFileDialog.ShowDialog() == true)
            {
                try
                {
                    if (TxtLog != null)
                    {
                        // 从 RichTextBox 控件中获取日志内容
                        var range = new TextRange(TxtLog.Document.ContentStart, TxtLog.Document.ContentEnd);
                        string logContent = range.Text;

                        // 保存到本地文件
                        System.IO.File.WriteAllText(saveFileDialog.FileName, logContent);

                        AppendLog(L("mw.log_saved_success", saveFileDialog.FileName));

                        // 打开保存的文件
                        Process.Start(new ProcessStartInfo()
                        {
                            FileName = saveFileDialog.FileName,
                            UseShellExecute = true
                        });
                    }
                }
                catch (Exception ex)
                {
                    AppendLog(L("mw.log_save_failed", ex.Message));
                    System.Windows.MessageBox.Show(L("mw.log_save_error_message", ex.Message), L("mw.log_save_error_title"), MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else
            {
                // A cancelled dialog only logs the cancellation.
                AppendLog(L("mw.log_save_cancelled"));
            }
        }
        private void TglShowLog_Click(object? sender, RoutedEventArgs e)
        {
            // An indeterminate toggle is treated as hidden.
            bool visible = TglShowLog.IsChecked ?? false;
            SetLogPanelVisibility(visible, userInitiated: true);

            string stateText = TglShowLog.IsChecked == null ? L("mw.unknown") :
                              (TglShowLog.IsChecked.Value ? L("xaml.on") : L("xaml.off"));
            AppendLog(L("mw.log_visibility_toggled", stateText));
        }

        private void BtnClearLog_Click(object? sender, RoutedEventArgs e)
        {
            // Search state is cleared along with the text, since its ranges pointed into the
            // removed content.
            TxtLog.Document.Blocks.Clear();
            ClearLogSearchHighlights();
            _logSearchMatches.Clear();
            _currentLogSearchIndex = -1;
            UpdateLogSearchStatus();
        }

        private void DashboardButton_Click(object? sender, RoutedEventArgs e)
        {
            // Every navigation handler follows this pattern: refuse during a config load with a
            // notice, refuse during batch setting with a message box, reset every nav style, mark
            // the clicked button selected, then show a new view.
            if (_isConfigLoading)
            {
                ShowNotification(L("mw.wait_config_loading"), new SolidColorBrush(Color.FromRgb(255, 193, 7)));
                return;
            }
            if (IsBatchSettingInProgress)
            {
                System.Windows.MessageBox.Show(L("mw.batch_in_progress"), L("mw.warning_title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            ResetNavButtons();
            if (sender is Button button)
            {
                button.Style = (Style)FindResource("SelectedNavButtonStyle");
            }
            SetMainContent(new DashboardView());

        }
        private void SystemBtn_Click(object? sender, RoutedEventArgs e)
        {
            if (_isConfigLoading)
            {
                ShowNotification(L("mw.wait_config_loading"), new SolidColorBrush(Color.FromRgb(255, 193, 7)));
                return;
            }
            if (IsBatchSettingInProgress)
            {
                System.Windows.MessageBox.Show(L("mw.batch_in_progress"), L("mw.warning_title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            ResetNavButtons();
            if (sender is Button button)
            {
                button.Style = (Style)FindResource("SelectedNavButtonStyle");
            }
            SetMainContent(new SystemView());

        }
        private void SMSSettingsBtn_Click(object? sender, RoutedEventArgs e)
        {
            if (_isConfigLoading)
            {
                ShowNotification(L("mw.wait_config_loading"), new SolidColorBrush(Color.FromRgb(255, 193, 7)));
                return;
            }
            if (IsBatchSettingInProgress)
            {
                System.Windows.MessageBox.Show(L("mw.batch_in_progress"), L("mw.warning_title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            ResetNavButtons();
            if (sender is Button button)
            {
                button.Style = (Style)FindResource("SelectedNavButtonStyle");
            }
            SetMainContent(new SMSSettingsView());

        }
        /// <summary>
        /// Alarm settings first sync the device model from the port's version, so the page opens
        /// with the detected model's configuration.
        /// </summary>
        private async void AlarmSettingsBtn_Click(object? sender, RoutedEventArgs e)
        {
            if (_isConfigLoading)
            {
                ShowNotification(L("mw.wait_config_loading"), new SolidColorBrush(Color.FromRgb(255, 193, 7)));
                return;
            }
            if (IsBatchSettingInProgress)
            {
                System.Windows.MessageBox.Show(L("mw.batch_in_progress"), L("mw.warning_title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            ResetNavButtons();
            if (sender is Button button)
            {
                button.Style = (Style)FindResource("SelectedNavButtonStyle");
            }


            // The clicked button is already marked selected before this await.
            await SyncDeviceModelFromCurrentPortVersionAsync();
            SetMainContent(new AlarmSettingView());
        }
        private void DataAcquisitionBtn_Click(object? sender, RoutedEventArgs e)
        {
            if (_isConfigLoading)
            {
                ShowNotification(L("mw.wait_config_loading"), new SolidColorBrush(Color.FromRgb(255, 193, 7)));
                return;
            }
            if (IsBatchSettingInProgress)
            {
                System.Windows.MessageBox.Show(L("mw.batch_in_progress"), L("mw.warning_title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            ResetNavButtons();
            if (sender is Button button)
            {
                button.Style = (Style)FindResource("SelectedNavButtonStyle");
            }
            SetMainContent(new DataAcquisitionView());
        }

        private void GPRSBtn_Click(object? sender, RoutedEventArgs e)
        {
            if (_isConfigLoading)
            {
                ShowNotification(L("mw.wait_config_loading"), new SolidColorBrush(Color.FromRgb(255, 193, 7)));
                return;
            }
            if (IsBatchSettingInProgress)
            {
                System.Windows.MessageBox.Show(L("mw.batch_in_progress"), L("mw.warning_title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            ResetNavButtons();
            if (sender is Button button)
            {
                button.Style = (Style)FindResource("SelectedNavButtonStyle");
            }
            SetMainContent(new GPRSSettingsView());

        }
        private void SystemAutoBtn_Click(object? sender, RoutedEventArgs e)
        {
            if (_isConfigLoading)
            {
                ShowNotification(L("mw.wait_config_loading"), new SolidColorBrush(Color.FromRgb(255, 193, 7)));
                return;
            }
            if (IsBatchSettingInProgress)
            {
                System.Windows.MessageBox.Show(L("mw.batch_in_progress"), L("mw.warning_title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            ResetNavButtons();
            if (sender is Button button)
            {
                button.Style = (Style)FindResource("SelectedNavButtonStyle");
            }
            // The system view is generated from Config\SystemViewConfig.json; generation errors
            // become a notification instead of a crash.
            try
            {
                // 直接从配置文件生成View
                var view = Helpers.SystemViewGenerator.GenerateSystemAutoView(
                    System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config", "SystemViewConfig.json"));

                SetMainContent(view);
                ShowNotification(L("mw.system_view_loaded"));
            }
            catch (Exception ex)
            {
                ShowNotification(L("mw.system_view_load_failed", ex.Message));
            }
        }

        public void ResetNavButtons()
        {
            // Every navigation button, SystemAutoBtn included, returns to the normal style before
            // one is marked selected.
            var buttons = new[] { DashboardBtn, SystemBtn, SystemAutoBtn, GPRSBtn, SMSSettingsBtn, AlarmSettingsBtn, DataAcquisitionBtn, CustomCommandViewBtn, FP_CommandBatchViewBtn, FP_DownloadBatchViewBtn };
            foreach (var btn in buttons)
            {
                btn.Style = (Style)FindResource("NavButtonStyle");
            }
        }

        private async Task SyncDeviceModelFromCurrentPortVersionAsync()
        {
            var currentInfo = LanmeLia.Services.SerialPortManager.CurrentPortInfo;
            if (currentInfo == null)
                return;

            var version = currentInfo.Version;
            // A missing, "Unknown" or "Not Found" version triggers a live query on an open port.
            if (string.IsNullOrWhiteSpace(version) ||
                version.Equals("Unknown", StringComparison.OrdinalIgnoreCase) ||
                version.Equals("Not Found", StringComparison.OrdinalIgnoreCase))
            {
                var currentPort = LanmeLia.Services.SerialPortManager.CurrentOpenPort;
                if (currentPort != null && currentPort.IsOpen)
                {
                    try
                    {
                        // The query runs on a pool thread so the UI stays responsive while the
                        // port is read.
                        var response = await Task.Run(() =>
                            LanmeLia.Helpers.SerialPortHelper.TrySendAndGetVersionResponseByPortDesc(currentPort, currentInfo.Description));
                        // Takes the text after "VERSION:" up to a line break or the end, ignoring
                        // case; e.g. "VERSION:ABC123\r\nOK" gives "ABC123", which is written back
                        // into the port info.
                        var match = System.Text.RegularExpressions.Regex.Match(response ?? string.Empty, "VERSION:(.+?)(?=\\r\\n|$)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                        if (match.Success)
                        {
                            version = match.Groups[1].Value.Trim();
                            currentInfo.Version = version;
                        }
                    }
                    catch (Exception ex)
                    {
                        AppendLog(L("mw.version_sync_failed", ex.Message));
                    }
                }
            }

            if (string.IsNullOrWhiteSpace(version))
                return;

            // A version that maps to no known model is logged and nothing is applied; otherwise
            // configuration is initialized once and applied for the model.
            var detectedModel = LanmeLia.Helpers.DeviceModelDetector.DetectDeviceModelFromVersion(version);
            if (string.Equals(detectedModel, "Unknown", StringComparison.OrdinalIgnoreCase))
            {
                AppendLog(L("mw.version_model_unresolved", version));
                return;
            }

            EnsureDeviceUiConfigInitialized(detectedModel);
            AppendLog(L("mw.version_model_sync", version, detectedModel));
            ApplyDeviceConfigurations(detectedModel);
        }

        private void EnsureDeviceUiConfigInitialized(string initialModel)
        {
            // Later calls do nothing, so the first model passed stays the initial model given to
            // DeviceUIConfigHelper.
            if (_isDeviceUiConfigInitialized)
            {
                return;
            }

            LanmeLia.Helpers.DeviceUIConfigHelper.InitializeConfiguration(_deviceUiConfigPath, initialModel);
            _isDeviceUiConfigInitialized = true;
        }

        private async Task<bool> EnsureDeviceUiConfigReadyForActionAsync()
        {
            // An existing configuration means ready; otherwise an open port with info is needed,
            // the manager's model is preferred, and the version is the fallback. Nothing is
            // awaited, so the task finishes synchronously.
            if (CurrentDeviceUIConfig != null)
            {
                return true;
            }

            var currentPort = LanmeLia.Services.SerialPortManager.CurrentOpenPort;
            var currentInfo = LanmeLia.Services.SerialPortManager.CurrentPortInfo;
            if (currentPort == null || currentInfo == null || !currentPort.IsOpen)
            {
                return false;
            }

            var model = LanmeLia.Services.SerialPortManager.CurrentDeviceModel;
            if (!string.IsNullOrWhiteSpace(model) &&
                !string.Equals(model, "Unknown", StringComparison.OrdinalIgnoreCase))
            {
                EnsureDeviceUiConfigInitialized(model);
                ApplyDeviceConfigurations(model);
                // True only if applying the model actually produced a configuration.
                return CurrentDeviceUIConfig != null;
            }

            var version = currentInfo.Version;
            if (string.IsNullOrWhiteSpace(version))
            {
                return false;
            }

            var detectedModel = LanmeLia.Helpers.DeviceModelDetector.DetectDeviceModelFromVersion(version);
            if (string.IsNullOrWhiteSpace(detectedModel) ||
                string.Equals(detectedModel, "Unknown", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            EnsureDeviceUiConfigInitialized(detectedModel);
            ApplyDeviceConfigurations(detectedModel);
            return CurrentDeviceUIConfig != null;
        }

        internal static bool IsCommandEnabled(string view, string commandKey)
        {
            // A command counts as enabled only when its view is visible and the device
            // configuration enables it.
            return IsViewVisible(view) && Helpers.DeviceUIConfigHelper.IsCommandEnabled(view, commandKey);
        }
        private void CustomCommandViewBtn_Click(object? sender, RoutedEventArgs e)
        {
            if (_isConfigLoading)
            {
                ShowNotification(L("mw.wait_config_loading"), new SolidColorBrush(Color.FromRgb(255, 193, 7)));
                return;
            }
            if (IsBatchSettingInProgress)
            {
                System.Windows.MessageBox.Show(L("mw.batch_in_progress"), L("mw.warning_title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            ResetNavButtons();
            if (sender is Button button)
            {
                button.Style = (Style)FindResource("SelectedNavButtonStyle");
            }
            SetMainContent(new CustomCommandView());
        }

        private void FP_CommandBatchViewBtn_Click(object sender, RoutedEventArgs e)
        {
            if (_isConfigLoading)
            {
                ShowNotification(L("mw.wait_config_loading"), new SolidColorBrush(Color.FromRgb(255, 193, 7)));
                return;
            }
            if (IsBatchSettingInProgress)
            {
                System.Windows.MessageBox.Show(L("mw.batch_in_progress"), L("mw.warning_title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            ResetNavButtons();
            if (sender is Button button)
            {
                button.Style = (Style)FindResource("SelectedNavButtonStyle");
            }
            SetMainContent(new FP_CommandBatchView());
        }

        private void FP_DownloadBatchViewBtn_Click(object sender, RoutedEventArgs e)
        {
            if (_isConfigLoading)
            {
                ShowNotification(L("mw.wait_config_loading"), new SolidColorBrush(Color.FromRgb(255, 193, 7)));
                return;
            }
            if (IsBatchSettingInProgress)
            {
                System.Windows.MessageBox.Show(L("mw.batch_in_progress"), L("mw.warning_title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            ResetNavButtons();
            if (sender is Button button)
            {
                button.Style = (Style)FindResource("SelectedNavButtonStyle");
            }
            SetMainContent(new FP_DownloadBatchView());
        }

        private void SettingsButton_Click(object? sender, RoutedEventArgs e)
        {
            // The two side panels exclude each other: opening this one closes the history panel
            // and resets its glyph.
            bool openPanel = !IsComToolOpen;

            if (openPanel)
            {
                // Exclusive: opening com-tool closes history panel.
                IsManualHistoryOpen = false;
                BtnManualCommandHistoryToggle.Content = "<";
            }

            IsComToolOpen = openPanel;
            this.SettingsBtnUnderMenu.Content = openPanel ? ">" : "<";
        }

        // Closes the docked communication-tools panel and restores its closed-state toggle glyph.
        public void CloseComToolPanel()
        {
            IsComToolOpen = false;
            if (this.SettingsBtnUnderMenu != null)
            {
                this.SettingsBtnUnderMenu.Content = "<";
            }
        }

        private void CloseComToolPanelTopRight_Click(object? sender, RoutedEventArgs e)
        {
            CloseComToolPanel();
        }

        private void CloseManualHistoryPanel_Click(object? sender, RoutedEventArgs e)
        {
            IsManualHistoryOpen = false;
            if (this.BtnManualCommandHistoryToggle != null)
            {
                this.BtnManualCommandHistoryToggle.Content = "<";
            }
        }

        // Reusable helper: check whether navigation entry should be shown by view visibility.
        internal static bool IsViewVisible(string view)
        {
            return Models.DeviceUIConfigService.IsViewVisible(view);
        }

        // Shows update menu when user clicks the Update icon.
        private void UpdateMenuBtn_Click(object? sender, RoutedEventArgs e)
        {
            // The button's context menu is opened on a normal click, placed at the button.
            if (sender is Button btn && btn.ContextMenu != null)
            {
                btn.ContextMenu.PlacementTarget = btn;
                btn.ContextMenu.IsOpen = true;
            }
        }

        private async void CheckForUpdatesMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // CheckForUpdatesAsync catches its own errors, so this async void handler does not
            // throw.
            await CheckForUpdatesAsync();
        }

        private void AboutMenuItem_Click(object? sender, RoutedEventArgs e)
        {
            // The About dialog shows the same version string as the title bar.
            string appVersion = GetApplicationVersion();

            System.Windows.MessageBox.Show(
                L("mw.about_dialog_message", appVersion),
                L("mw.about_dialog_title"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        private async Task CheckForUpdatesAsync()
        {
            // With the remote check disabled, the user simply sees the "no new version" message.
            if (!EnableRemoteUpdateCheck)
            {
                ShowNotification(L("mw.update_no_new_version"), new SolidColorBrush(Color.FromRgb(40, 167, 69)));
                return;
            }

            // A blank manifest address, or one still containing the example host, stops with a
            // warning before any request is made.
            if (string.IsNullOrWhiteSpace(UpdateManifestUrl) || UpdateManifestUrl.Contains("your-server.example.com", StringComparison.OrdinalIgnoreCase))
            {
                ShowNotification(L("mw.update_url_missing"), new SolidColorBrush(Color.FromRgb(255, 193, 7)));
                return;
            }

            try
            {
                ShowNotification(L("mw.checking_updates"), new SolidColorBrush(Color.FromRgb(0, 120, 215)));

                var json = await _updateHttpClient.GetStringAsync(UpdateManifestUrl);
                // Manifest property names are matched ignoring case.
                var manifest = System.Text.Json.JsonSerializer.Deserialize<UpdateManifest>(json, new System.Text.Json.JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });

                if (manifest == null || string.IsNullOrWhiteSpace(manifest.LatestVersion) || string.IsNullOrWhiteSpace(manifest.MsiUrl))
                {
                    ShowNotification(L("mw.update_manifest_invalid"), new SolidColorBrush(Color.FromRgb(220, 53, 69)));
                    return;
                }

                // The assembly version is compared, not the informational version shown in the
                // title.
                var currentVersion = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0, 0);
                if (!Version.TryParse(manifest.LatestVersion, out var latestVersion))
                {
                    ShowNotification(L("mw.update_manifest_invalid"), new SolidColorBrush(Color.FromRgb(220, 53, 69)));
                    return;
                }

                if (latestVersion <= currentVersion)
                {
                    ShowNotification(L("mw.update_no_new_version"), new SolidColorBrush(Color.FromRgb(40, 167, 69)));
                    return;
                }

                var answer = System.Windows.MessageBox.Show(
                    L("mw.update_available_prompt", manifest.LatestVersion),
                    L("mw.update_available_title"),
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information);

                if (answer != MessageBoxResult.Yes)
                {
                    return;
                }

                // The installer is saved in the temp folder as LanmeLia-<version>.msi, overwriting
                // any earlier file with that name.
                var targetMsi = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"LanmeLia-{manifest.LatestVersion}.msi");
                await DownloadFileAsync(manifest.MsiUrl, targetMsi);

                // msiexec is started elevated with the downloaded package, and the app then exits
                // right away.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "msiexec.exe",
                    Arguments = $"/i \"{targetMsi}\"",
                    UseShellExecute = true,
                    Verb = "runas"
                });

                System.Windows.Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                // Network, parse and download errors all end in one failure notification.
                ShowNotification(L("mw.update_check_failed", ex.Message), new SolidColorBrush(Color.FromRgb(220, 53, 69)));
            }
        }

        private static async Task DownloadFileAsync(string url, string destinationPath)
        {
            // Reading headers first lets the body stream to disk instead of being buffered; a
            // non-success status throws to the caller.
            using var response = await _updateHttpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();

            await using var source = await response.Content.ReadAsStreamAsync();
            await using var target = new System.IO.FileStream(destinationPath, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None);
            await source.CopyToAsync(target);
        }

        // 加载设备配置方法
        private async void LoadFromDevice_Click(object? sender, RoutedEventArgs e)
        {
            // Batch check, connection check, then device configuration check; each failure stops
            // with a message before anything is loaded.
            if (IsBatchSettingInProgress)
            {
                System.Windows.MessageBox.Show(L("mw.batch_in_progress"), L("mw.warning_title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // 检查串口连接状态
            if (LanmeLia.Services.SerialPortManager.CurrentOpenPort == null || !LanmeLia.Services.SerialPortManager.CurrentPortInfo.Status.Equals("Connected"))
            {
                System.Windows.MessageBox.Show(L("mw.open_com_first"), L("mw.warning_title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!await EnsureDeviceUiConfigReadyForActionAsync())
            {
                ShowNotification(L("mw.device_ui_not_ready"), new SolidColorBrush(Color.FromRgb(255, 193, 7)));
                return;
            }

            try
            {
                // The manager's IsConfigLoading flag is set for the whole load and cleared in
                // finally.
                Services.SerialPortManager.IsConfigLoading = true;
                // 初始化进度
                _configLoadCurrentStep = 0;
                ShowConfigLoadProgressNotification();

                // 加载配置
                _suppressChangedGroupTracking = true;
                await AppRootSettings.Instance.LoadAllFromDeviceAsync(this);
                RefreshTrackedGroupBaselines();
                _changedGroupKeys.Clear();
                UpdateChangedGroupButtonState();

                // 显示加载成功的通知
                HideConfigLoadProgressNotification();
                // The progress banner is hidden before the success message takes the banner.
                ShowNotification(L("mw.config_loaded_success"));
            }
            catch (Exception ex)
            {
                // 显示失败通知
                HideConfigLoadProgressNotification();
                ShowNotification(L("mw.config_load_failed", ex.Message),
                new SolidColorBrush(Color.FromRgb(220, 53, 69)));
            }
            finally
            {
                // Whatever happens, tracking resumes, the controls are re-enabled and the manager
                // flag is cleared.
                _suppressChangedGroupTracking = false;
                EnableUIAfterConfigLoad();
                Services.SerialPortManager.IsConfigLoading = false;
            }
        }

        private async void SendToDevice_Click(object? sender, RoutedEventArgs e)
        {
            // 检查串口连接状态
            if (LanmeLia.Services.SerialPortManager.CurrentOpenPort == null ||
            !LanmeLia.Services.SerialPortManager.CurrentPortInfo.Status.Equals("Connected"))
            {
                System.Windows.MessageBox.Show(L("mw.open_com_first"), L("mw.warning_title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Unlike the other file actions, this one checks the connection before the config-load
            // flag.
            if (_isConfigLoading)
            {
                ShowNotification(L("mw.wait_config_loading"), new SolidColorBrush(Color.FromRgb(255, 193, 7)));
                return;
            }

            if (!await EnsureDeviceUiConfigReadyForActionAsync())
            {
                ShowNotification(L("mw.device_ui_not_ready"), new SolidColorBrush(Color.FromRgb(255, 193, 7)));
                return;
            }

            // The batch view is created only to generate the full command list and is never shown;
            // every group is sent, not only changed ones.
            var batchView = new FP_CommandBatchView();
            var batchCommands = batchView.GenerateBatchCommands();

            if (batchCommands == null || !batchCommands.Any())
            {
                ShowNotification(L("mw.no_batch_commands"), new SolidColorBrush(Color.FromRgb(220, 53, 69)));
                return;
            }

            // The user confirms with the command count and port name before anything is sent.
            var confirmResult = System.Windows.MessageBox.Show(
                L("mw.confirm_batch_send", batchCommands.Count, Services.SerialPortManager.CurrentPortInfo.PortName),
                L("mw.confirm_batch_send_title"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (confirmResult != MessageBoxResult.Yes)
                return;

            DisableUIForBatchSend();
            ShowSendProgressNotification(batchCommands.Count);

            try
            {
                var serialPort = LanmeLia.Services.SerialPortManager.CurrentOpenPort;
                var helper = LanmeLia.Services.SerialPortManager.CurrentSerialPortHelper
                             ?? new Helpers.SerialPortHelper(Services.SerialPortManager.CurrentPortInfo?.Version ?? "Unknown");

                // Commands are sent one at a time on a pool thread; each send and reply is logged,
                // and a failing command is logged while the loop carries on.
                await Task.Run(() =>
                {
                    int successCount = 0;

                    for (int i = 0; i < batchCommands.Count; i++)
                    {
                        var cmd = batchCommands[i].Trim();
                        // Blank commands are skipped but still count in the shown position, e.g.
                        // "[BATCH 3/10]".
                        if (string.IsNullOrEmpty(cmd)) continue;

                        AppendLog($"[BATCH {i + 1}/{batchCommands.Count}] [Sent]: {cmd}");

                        try
                        {
                            var response = helper.SendAndGetResponse(serialPort, cmd) ?? string.Empty;
                            if (response.Contains("OK", StringComparison.OrdinalIgnoreCase) ||
                                !response.Contains("ERROR", StringComparison.OrdinalIgnoreCase))
                            {
                                successCount++;
                            }

                            AppendLog($"[BATCH {i + 1}/{batchCommands.Count}] [Receive]: {response.Trim()}");
                        }
                        catch (Exception ex)
                        {
                            AppendLog($"[BATCH {i + 1}/{batchCommands.Count}] Failed: {ex.Message}");
                        }

                        // 进度更新
                        int progress = i + 1;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            UpdateSendProgress(progress);
                        }));
                    }
                });
                ShowNotification(L("mw.batch_send_completed"));
                // After a full send every group is treated as matching the device: baselines are
                // refreshed and all dirty keys cleared.
                RefreshTrackedGroupBaselines();
                _changedGroupKeys.Clear();
                UpdateChangedGroupButtonState();
            }
            catch (Exception ex)
            {
                ShowNotification(L("mw.error_message", ex.Message),
                            new SolidColorBrush(Colors.Red));
            }
            finally
            {
                // Hiding does nothing if the completion message already took the banner; the send
                // buttons are re-enabled in any case.
                HideSendProgressNotification();
                EnableUIAfterBatchSend();
            }
        }

        private List<string> BuildCommandsForChangedGroups(IReadOnlyCollection<string> changedGroupKeys)
        {
            // A group is sendable only when its view and its group box are visible for the current
            // device.
            bool IsGroupEnabled(string view, string group)
            {
                return IsViewVisible(view) && LanmeLia.Models.DeviceUIConfigService.IsGroupBoxVisible(view, group);
            }

            var commands = new List<string>();
            // No dirty keys or no device configuration gives an empty list.
            if (changedGroupKeys == null || changedGroupKeys.Count == 0 || LanmeLia.Models.DeviceUIConfigService.GetCurrentDeviceConfig() == null)
            {
                return commands;
            }

            var settings = AppRootSettings.Instance;
            var systemView = settings.SystemView;

            // Membership is tested with the same key format used when sources were registered.
            bool IsChanged(string view, string group) =>
                changedGroupKeys.Contains(GroupKey(view, group));

            // Takes a factory so a group's Generate method runs only when that group passed all
            // its checks.
            void AddCommandIf(bool condition, System.Func<string> commandFactory)
            {
                if (!condition)
                {
                    return;
                }

                commands.Add(commandFactory());
            }


            // System, GPRS and SMS groups also need their named command enabled; alarm and
            // data-acquisition groups only need group visibility.
            AddCommandIf(IsChanged("SystemView", "Mileage Statistics") && IsGroupEnabled("SystemView", "Mileage Statistics") && IsCommandEnabled("SystemView", "MileageSet"),
                systemView.Mileage.GenerateMileageCommand);
            AddCommandIf(IsChanged("SystemView", "Virtual ACC Control") && IsGroupEnabled("SystemView", "Virtual ACC Control") && IsCommandEnabled("SystemView", "VirtualAccSet"),
                systemView.VirtualAcc.GenerateVirtualAccCommand);
            // The time zone group can yield both an adaptive and a manual command, each gated by
            // its own command key.
            AddCommandIf(IsChanged("SystemView", "Time & Time Zone") && IsGroupEnabled("SystemView", "Time & Time Zone") && IsCommandEnabled("SystemView", "TimeZoneAdaptiveSet"),
                systemView.TimeZone.GenerateAdaptiveCommand);
            AddCommandIf(IsChanged("SystemView", "Time & Time Zone") && IsGroupEnabled("SystemView", "Time & Time Zone") && IsCommandEnabled("SystemView", "TimeZoneManualSet"),
                systemView.TimeZone.GenerateManualTimeZoneCommand);
            AddCommandIf(IsChanged("SystemView", "Static Point Control") && IsGroupEnabled("SystemView", "Static Point Control") && IsCommandEnabled("SystemView", "StaticPointSet"),
                systemView.StaticPoint.GenerateStaticPointCommand);
            AddCommandIf(IsChanged("SystemView", "Low Power Mode") && IsGroupEnabled("SystemView", "Low Power Mode") && IsCommandEnabled("SystemView", "LowPowerSet"),
                systemView.LowPower.GenerateLowPowerCommand);

            var gprsView = settings.GprsView;
            // Server commands come as a list, one group covering all servers.
            if (IsChanged("GPRSSettingsView", "GPRS Configuration") && IsGroupEnabled("GPRSSettingsView", "GPRS Configuration") && IsCommandEnabled("GPRSSettingsView", "ServerSet"))
            {
                commands.AddRange(gprsView.GenerateServerCommands());
            }

            AddCommandIf(IsChanged("GPRSSettingsView", "APN Configuration") && IsGroupEnabled("GPRSSettingsView", "APN Configuration") && IsCommandEnabled("GPRSSettingsView", "ApnAdaptiveSet"),
                gprsView.APN.GenerateAdaptiveCommand);
            // The APN name is sent only when non-empty; the credential command needs name, user
            // name and password all non-empty.
            if (IsChanged("GPRSSettingsView", "APN Configuration") && IsGroupEnabled("GPRSSettingsView", "APN Configuration") && IsCommandEnabled("GPRSSettingsView", "ApnNameSet") && !string.IsNullOrEmpty(gprsView.APN.ApnName))
            {
                commands.Add(gprsView.APN.GenerateApnNameCommand());
            }
            if (IsChanged("GPRSSettingsView", "APN Configuration") && IsGroupEnabled("GPRSSettingsView", "APN Configuration") && IsCommandEnabled("GPRSSettingsView", "ApnCredentialSet")
                && !string.IsNullOrEmpty(gprsView.APN.ApnName)
                && !string.IsNullOrEmpty(gprsView.APN.ApnUserName)
                && !string.IsNullOrEmpty(gprsView.APN.ApnPassword))
            {
                commands.Add(gprsView.APN.GenerateApnNameUserPwdCommand());
            }

            var smsView = settings.SmsView;
            // SOS numbers are deleted before the add, and the add is sent only if at least one of
            // the three numbers is set.
            AddCommandIf(IsChanged("SMSSettingsView", "SOS Number Configuration") && IsGroupEnabled("SMSSettingsView", "SOS Number Configuration") && IsCommandEnabled("SMSSettingsView", "SosDelete"),
                smsView.SosNumbers.GenerateDeleteCommand); // SOS-001
            if (IsChanged("SMSSettingsView", "SOS Number Configuration") && IsGroupEnabled("SMSSettingsView", "SOS Number Configuration") && IsCommandEnabled("SMSSettingsView", "SosAdd"))
            {
                if (!string.IsNullOrEmpty(smsView.SosNumbers.Number1) || !string.IsNullOrEmpty(smsView.SosNumbers.Number2) || !string.IsNullOrEmpty(smsView.SosNumbers.Number3))
                {
                    commands.Add(smsView.SosNumbers.GenerateAddCommand()); // SOS-010
                }
            }
            if (IsChanged("SMSSettingsView", "Center Number & SMS Alarms") && IsGroupEnabled("SMSSettingsView", "Center Number & SMS Alarms") && IsCommandEnabled("SMSSettingsView", "CenterDelete"))
            {
                // Center numbers follow the same delete-then-add order.
                commands.AddRange(smsView.CenterNumber.GenerateDeleteCommands()); // MSG-001
            }
            if (IsChanged("SMSSettingsView", "Center Number & SMS Alarms") && IsGroupEnabled("SMSSettingsView", "Center Number & SMS Alarms") && IsCommandEnabled("SMSSettingsView", "CenterAdd"))
            {
                var centerCommands = smsView.CenterNumber.GenerateAddCommands();
                int? maxCenterNumbers = LanmeLia.Models.DeviceUIConfigService.GetCurrentDeviceConfig()
                    ?.GetViewConfig("SMSSettingsView")
                    ?.GetGroupBoxConfig("Center Number & SMS Alarms")
                    ?.MaxNumbers;

                // Example: five generated add commands with MaxNumbers 3 keep the first three; a
                // null or non-positive limit keeps all.
                if (maxCenterNumbers.HasValue && maxCenterNumbers.Value > 0)
                {
                    centerCommands = centerCommands.Take(maxCenterNumbers.Value).ToList();
                }

                commands.AddRange(centerCommands); // MSG-010
            }
            AddCommandIf(IsChanged("SMSSettingsView", "Delay Defense Settings") && IsGroupEnabled("SMSSettingsView", "Delay Defense Settings") && IsCommandEnabled("SMSSettingsView", "DelayDefenseSet"),
                smsView.DelayDefense.GenerateCommand);

            var alarmView = settings.AlarmView;
            AddCommandIf(IsChanged("AlarmSettingView", "Vibration Alarm") && IsGroupEnabled("AlarmSettingView", "Vibration Alarm"),
                alarmView.VibrationAlarm.GenerateCommand); // AXDZ
            AddCommandIf(IsChanged("AlarmSettingView", "SOS Button Alarm") && IsGroupEnabled("AlarmSettingView", "SOS Button Alarm"),
                alarmView.SosAlarm.GenerateCommand); // SOSGL
            AddCommandIf(IsChanged("AlarmSettingView", "Power Off Alarm") && IsGroupEnabled("AlarmSettingView", "Power Off Alarm"),
                alarmView.PowerOffAlarm.GenerateCommand); // DDGL
            AddCommandIf(IsChanged("AlarmSettingView", "Low Battery Alarm") && IsGroupEnabled("AlarmSettingView", "Low Battery Alarm"),
                alarmView.LowBatteryAlarm.GenerateCommand); // DLDL
            AddCommandIf(IsChanged("AlarmSettingView", "Over Speed Alarm") && IsGroupEnabled("AlarmSettingView", "Over Speed Alarm"),
                alarmView.OverSpeedAlarm.GenerateCommand); // CSGL
            // Acceleration and deceleration share one generator; true selects acceleration, false
            // deceleration.
            AddCommandIf(IsChanged("AlarmSettingView", "Rapid Acceleration Alarm") && IsGroupEnabled("AlarmSettingView", "Rapid Acceleration Alarm"),
                () => alarmView.AccelerationAlarm.GenerateCommand(true)); // JSKC
            AddCommandIf(IsChanged("AlarmSettingView", "Rapid Deceleration Alarm") && IsGroupEnabled("AlarmSettingView", "Rapid Deceleration Alarm"),
                () => alarmView.DecelerationAlarm.GenerateCommand(false)); // JSKC
            AddCommandIf(IsChanged("AlarmSettingView", "Rush Turn Alarm") && IsGroupEnabled("AlarmSettingView", "Rush Turn Alarm"),
                alarmView.RushTurnAlarm.GenerateCommand); // JSZX
            AddCommandIf(IsChanged("AlarmSettingView", "ACC Change Alarm") && IsGroupEnabled("AlarmSettingView", "ACC Change Alarm"),
                alarmView.AccChangeAlarm.GenerateCommand); // ACCBH
            AddCommandIf(IsChanged("AlarmSettingView", "Collision Alarm") && IsGroupEnabled("AlarmSettingView", "Collision Alarm"),
                alarmView.CollisionAlarm.GenerateCommand); // PZGL
            AddCommandIf(IsChanged("AlarmSettingView", "Engine Idle Alarm") && IsGroupEnabled("AlarmSettingView", "Engine Idle Alarm"),
                alarmView.EngineIdleAlarm.GenerateCommand); // EnginePause
            AddCommandIf(IsChanged("AlarmSettingView", "Engine ON/OFF Alarm") && IsGroupEnabled("AlarmSettingView", "Engine ON/OFF Alarm"),
                alarmView.EngineOnOffAlarm.GenerateCommand); // EngineOnOff
            AddCommandIf(IsChanged("AlarmSettingView", "External Power Alarm") && IsGroupEnabled("AlarmSettingView", "External Power Alarm"),
                alarmView.ExternalPowerAlarm.GenerateCommand); // OIGL
            AddCommandIf(IsChanged("AlarmSettingView", "Normalized Speed Alarm") && IsGroupEnabled("AlarmSettingView", "Normalized Speed Alarm"),
                alarmView.NormalizedSpeedAlarm.GenerateCommand); // StandardizeGL

            var acq = settings.DataAcqView;
            AddCommandIf(IsChanged("DataAcquisitionView", "Positioning Frequency Configuration") && IsGroupEnabled("DataAcquisitionView", "Positioning Frequency Configuration"),
                acq.GpsFrequency.GenerateCommand); // DWSJTXSJ
            AddCommandIf(IsChanged("DataAcquisitionView", "Corner Supplementary Transmission") && IsGroupEnabled("DataAcquisitionView", "Corner Supplementary Transmission"),
                acq.CornerTransmission.GenerateCommand); // PointsSend
            AddCommandIf(IsChanged("DataAcquisitionView", "Heartbeat Frequency Configuration") && IsGroupEnabled("DataAcquisitionView", "Heartbeat Frequency Configuration"),
                acq.Heartbeat.GenerateCommand); // DWHeart
            // VibrationGps yields two commands, one for each of its two groups.
            AddCommandIf(IsChanged("DataAcquisitionView", "Vibration-Triggered Location") && IsGroupEnabled("DataAcquisitionView", "Vibration-Triggered Location"),
                acq.VibrationGps.GenerateSendsCommand); // CDDW
            AddCommandIf(IsChanged("DataAcquisitionView", "Vibration Sensitivity") && IsGroupEnabled("DataAcquisitionView", "Vibration Sensitivity"),
                acq.VibrationGps.GenerateSensorSetCommand); // CDLmin   控制震动报警灵敏度


            // Blanks are dropped and duplicates removed, keeping the first occurrence in the order
            // built above.
            return commands
                .Where(cmd => !string.IsNullOrWhiteSpace(cmd))
                .Distinct()
                .ToList();
        }

        private async void SaveChangedBtn_Click(object? sender, RoutedEventArgs e)
        {
            if (LanmeLia.Services.SerialPortManager.CurrentOpenPort == null ||
                !LanmeLia.Services.SerialPortManager.CurrentPortInfo.Status.Equals("Connected"))
            {
                System.Windows.MessageBox.Show(L("mw.open_com_first"), L("mw.warning_title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (_isConfigLoading)
            {
                ShowNotification(L("mw.wait_config_loading"), new SolidColorBrush(Color.FromRgb(255, 193, 7)));
                return;
            }

            if (!await EnsureDeviceUiConfigReadyForActionAsync())
            {
                ShowNotification(L("mw.device_ui_not_ready"), new SolidColorBrush(Color.FromRgb(255, 193, 7)));
                return;
            }

            // A copy of the keys is taken so that only groups known at send time are cleared
            // afterwards; edits made during the send stay dirty.
            var changedSnapshot = _changedGroupKeys.ToList();
            if (changedSnapshot.Count == 0)
            {
                UpdateChangedGroupButtonState();
                return;
            }

            var commands = BuildCommandsForChangedGroups(changedSnapshot);
            // When no command comes out, e.g. every changed group is hidden for this model, those
            // keys are dropped and the user is told.
            if (commands.Count == 0)
            {
                foreach (var key in changedSnapshot)
                {
                    _changedGroupKeys.Remove(key);
                }

                UpdateChangedGroupButtonState();
                ShowNotification("No changed commands to send.", new SolidColorBrush(Color.FromRgb(255, 193, 7)));
                return;
            }

            SaveChangedBtn.IsEnabled = false;
            ShowSendProgressNotification(commands.Count);

            try
            {
                var serialPort = LanmeLia.Services.SerialPortManager.CurrentOpenPort;
                var helper = Services.SerialPortManager.CurrentSerialPortHelper
                    ?? new Helpers.SerialPortHelper(Services.SerialPortManager.CurrentPortInfo?.Version ?? "Unknown");

                // Same sequential send as the full batch, but without a success tally; a failing
                // command is logged and the loop continues.
                await Task.Run(() =>
                {
                    for (int i = 0; i < commands.Count; i++)
                    {
                        var cmd = commands[i].Trim();
                        if (string.IsNullOrEmpty(cmd))
                        {
                            continue;
                        }

                        AppendLog($"[SAVE-CHANGED {i + 1}/{commands.Count}] [Sent]: {cmd}");

                        try
                        {
                            var response = helper.SendAndGetResponse(serialPort!, cmd) ?? string.Empty;
                            AppendLog($"[SAVE-CHANGED {i + 1}/{commands.Count}] [Receive]: {response.Trim()}");
                        }
                        catch (Exception ex)
                        {
                            AppendLog($"[SAVE-CHANGED {i + 1}/{commands.Count}] Failed: {ex.Message}");
                        }

                        // Per-iteration copy, for the same closure reason as in
                        // SendToDevice_Click.
                        int progress = i + 1;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            UpdateSendProgress(progress);
                        }));
                    }
                });

                // All baselines are refreshed, but only the snapshot keys are removed.
                RefreshTrackedGroupBaselines();
                foreach (var key in changedSnapshot)
                {
                    _changedGroupKeys.Remove(key);
                }

                UpdateChangedGroupButtonState();
                ShowNotification("Changed group commands sent.");
            }
            catch (Exception ex)
            {
                ShowNotification(L("mw.error_message", ex.Message),
                    new SolidColorBrush(Colors.Red));
            }
            finally
            {
                // The button comes back and the progress banner is released whether the send
                // worked or not.
                SaveChangedBtn.IsEnabled = true;
                HideSendProgressNotification();
            }
        }

        // 批量发送前禁用UI
        private void DisableUIForBatchSend()
        {
            // Only the two send buttons are disabled during a batch; navigation stays usable.
            SendToDeviceBtn.IsEnabled = false;
            if (SaveChangedBtn != null)
            {
                SaveChangedBtn.IsEnabled = false;
            }
        }

        // 批量发送后启用UI
        private void EnableUIAfterBatchSend()
        {
            // Restores the buttons disabled by DisableUIForBatchSend.
            SendToDeviceBtn.IsEnabled = true;
            if (SaveChangedBtn != null)
            {
                SaveChangedBtn.IsEnabled = true;
            }
        }

        // 保存到文件方法
        private void SaveToFile_Click(object? sender, RoutedEventArgs e)
        {
            if (_isConfigLoading)
            {
                ShowNotification(L("mw.wait_config_loading"), new SolidColorBrush(Color.FromRgb(255, 193, 7)));
                return;
            }
            if (IsBatchSettingInProgress)
            {
                System.Windows.MessageBox.Show(L("mw.batch_in_progress"), L("mw.warning_title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Exports every setting to the chosen JSON file, then opens Explorer with the file
            // selected when its folder exists.
            var saveFileDialog = new Microsoft.Win32.SaveFileDialog
            {
                FileName = "VALRILOR_All_Settings",
                DefaultExt = ".json",
                Filter = L("mw.json_file_filter"),
                Title = L("mw.save_all_settings_title"),
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
            };

            if (saveFileDialog.ShowDialog() == true)
            {
                try
                {
                    AppRootSettings.Instance.SaveToJson(saveFileDialog.FileName);
                    AppendLog(L("mw.all_settings_saved", saveFileDialog.FileName));

                    // 显示成功提示
                    ShowNotification(L("mw.export_success"));

                    // 打开文件夹定位文件
                    string filePath = saveFileDialog.FileName;
                    if (System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(filePath)))
                    {
                        Process.Start(new ProcessStartInfo()
                        {
                            FileName = "explorer.exe",
                            Arguments = "/select, \"" + filePath + "\"",
                            UseShellExecute = true
                        });
                    }
                }
                catch (Exception ex)
                {
                    // Failures and cancellation are both logged and shown as notifications.
                    AppendLog(L("mw.save_settings_failed", ex.Message));

                    ShowNotification(L("mw.export_failed", ex.Message),
                        new SolidColorBrush(Color.FromRgb(220, 53, 69)));
                }
            }
            else
            {
                AppendLog(L("mw.save_settings_cancelled"));

                ShowNotification(L("mw.export_cancelled"));
            }
        }

        private void LoadFromFile_Click(object? sender, RoutedEventArgs e)
        {
            if (_isConfigLoading)
            {
                ShowNotification(L("mw.wait_config_loading"), new SolidColorBrush(Color.FromRgb(255, 193, 7)));
                return;
            }
            if (IsBatchSettingInProgress)
            {
                System.Windows.MessageBox.Show(L("mw.batch_in_progress"), L("mw.warning_title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            var openFileDialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = L("mw.json_file_filter"),
                Title = L("mw.load_all_settings_title"),
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                Multiselect = false
            };

            if (openFileDialog.ShowDialog() == true)
            {
                try
                {
                    // The import replaces values in the existing settings instance under
                    // suppression, then re-registers tracking so the file's values become the
                    // baselines; nothing is sent to the device.
                    _suppressChangedGroupTracking = true;
                    var newSettings = AppRootSettings.LoadFromJson(openFileDialog.FileName);
                    AppRootSettings.Instance.UpdateFromLoadedInstance(newSettings);
                    InitializeChangedGroupTracking();
                    _changedGroupKeys.Clear();
                    UpdateChangedGroupButtonState();

                    AppendLog(L("mw.all_settings_loaded", openFileDialog.FileName));

                    // 显示成功提示
                    ShowNotification(L("mw.import_success"));
                }
                catch (Exception ex)
                {
                    AppendLog(L("mw.load_settings_failed", ex.Message));

                    ShowNotification(L("mw.import_failed", ex.Message),
                        new SolidColorBrush(Color.FromRgb(220, 53, 69)));
                }
                finally
                {
                    // Suppression is lifted in finally, so a failed import does not leave tracking
                    // switched off.
                    _suppressChangedGroupTracking = false;
                }
            }
            else
            {
                AppendLog(L("mw.load_settings_cancelled"));

                ShowNotification(L("mw.import_cancelled"));
            }
        }

        public void SetMainContent(UserControl view)
        {
            MainContentPanel.Content = view;
            // Device configuration is applied each time the new view raises Loaded, once its
            // visual tree exists to walk.
            view.Loaded += (s, e) => ApplyConfigurationToChildViews(view);
        }

        private void SystemAutoMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Builds the same generated system view as SystemAutoBtn_Click and shows it directly.
            var systemAutoView = Helpers.SystemViewGenerator.GenerateSystemAutoView(
                    System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config", "SystemViewConfig.json"));
            SetMainContent(systemAutoView);
        }

        private void ApplyConfigurationToChildViews(DependencyObject? parent)
        {
            if (parent == null) return;

            // Walks the whole visual tree, so nested views are configured too. DeviceDetailPage
            // maps to the "DeviceDetailView" name, the other listed view types map to their own
            // type name, and unlisted types are skipped.
            if (parent is UserControl view && GetViewNameFromType(view.GetType()) is string viewName)
            {
                Helpers.DeviceUIConfigHelper.ApplyViewConfiguration(view, viewName);
            }

            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);

                ApplyConfigurationToChildViews(child);
            }
        }

        private void BtnSendCustomCommand_Click(object? sender, RoutedEventArgs e)
        {
            if (_isConfigLoading)
            {
                ShowNotification(L("mw.wait_config_loading"), new SolidColorBrush(Color.FromRgb(255, 193, 7)));
                return;
            }

            // The input is trimmed; an empty command shows an error and returns focus to the input
            // box.
            var customCommand = TxtCustomCommand.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrEmpty(customCommand))
            {
                ShowNotification(L("mw.custom_command_empty"),
                    new SolidColorBrush(Color.FromRgb(220, 53, 69)));
                TxtCustomCommand.Focus();
                return;
            }

            // 检查串口连接状态
            if (LanmeLia.Services.SerialPortManager.CurrentOpenPort == null || !LanmeLia.Services.SerialPortManager.CurrentOpenPort.IsOpen)
            {
                System.Windows.MessageBox.Show(L("mw.no_connected_device"), L("mw.warning_title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                var serialPort = LanmeLia.Services.SerialPortManager.CurrentOpenPort;
                if (serialPort == null || !serialPort.IsOpen)
                {
                    System.Windows.MessageBox.Show(L("mw.no_connected_device"), L("mw.warning_title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var currentInfo = LanmeLia.Services.SerialPortManager.CurrentPortInfo;

                // 发送自定义指令并接收响应
                // 统一串口交互编码，避免收发块编码不一致导致日志异常
                serialPort.Encoding = System.Text.Encoding.ASCII;
                string response;
                // Ports opened by the COM tool use the raw exchange below; other ports go through
                // the helper found by IMEI, then port, then the fallbacks of
                // TryGetSerialPortReader.
                if (LanmeLia.Services.SerialPortManager.CurrentOpenSource == LanmeLia.Services.PortOpenSource.ComTool)
                {
                    response = SendAndGetResponseForComTool(serialPort, customCommand);
                }
                else
                {
                    var imei = currentInfo?.Imei;
                    var portName = currentInfo?.PortName ?? serialPort.PortName;
                    TryGetSerialPortReader(imei, portName, out var helper);
                    if (helper == null)
                    {
                        var noHelper = "No serial port helper available for current device/port.";
                        AppendLog(noHelper);
                        ShowNotification(noHelper, new SolidColorBrush(Color.FromRgb(220, 53, 69)));
                        return;
                    }

                    // The send runs on the UI thread, so the window waits for the reply.
                    response = helper.SendAndGetResponse(serialPort, customCommand) ?? string.Empty;
                }

                // 显示发送和响应日志
                AppendLog($"[Sent]: {customCommand}");

                // The history is only updated after a reply was obtained; an exception skips it.
                TrackManualCommandHistory(customCommand);

                AppendLog($"[Receive]: {response}");

                // 显示成功通知
                ShowNotification(L("mw.command_sent_success", customCommand));

                // 清空输入框
                TxtCustomCommand.Clear();
            }
            catch (Exception ex)
            {
                // Failures are logged, shown in the banner and in a message box.
                var errorMsg = $"Failed to send custom command: {ex.Message}";
                AppendLog(errorMsg);
                ShowNotification(errorMsg, new SolidColorBrush(Color.FromRgb(220, 53, 69)));
                System.Windows.MessageBox.Show(errorMsg, L("mw.send_command_error_title"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private static string SendAndGetResponseForComTool(System.IO.Ports.SerialPort serialPort, string command)
        {
            if (serialPort == null || !serialPort.IsOpen)
            {
                return string.Empty;
            }

            var cmdToSend = command;
            // The default line ending is appended only when missing.
            if (!cmdToSend.EndsWith(Helpers.AppConstants.SERIAL_PORT_DEFAULT_NEW_LINE, StringComparison.Ordinal))
            {
                cmdToSend += Helpers.AppConstants.SERIAL_PORT_DEFAULT_NEW_LINE;
            }

            // A non-positive ReadTimeout, such as the infinite value -1, falls back to the default
            // timeout.
            var timeoutMs = serialPort.ReadTimeout > 0 ? serialPort.ReadTimeout : Helpers.AppConstants.SERIAL_PORT_READ_TIMEOUT_MS;
            // Pending input is discarded first so stale bytes are not taken as the reply.
            serialPort.ReadExisting();
            serialPort.Write(cmdToSend);

            var sw = Stopwatch.StartNew();
            var responseBuilder = new StringBuilder();

            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                if (!serialPort.IsOpen)
                {
                    break;
                }

                // Polls every 10 ms until the timeout; on the first data it reads, waits 20 ms and
                // reads once more if more has arrived, then stops. A timeout or a closed port
                // gives an empty string.
                if (serialPort.BytesToRead > 0)
                {
                    responseBuilder.Append(serialPort.ReadExisting());
                    Thread.Sleep(20);

                    if (!serialPort.IsOpen || serialPort.BytesToRead <= 0)
                    {
                        break;
                    }

                    responseBuilder.Append(serialPort.ReadExisting());
                    break;
                }

                Thread.Sleep(10);
            }

            return responseBuilder.ToString().Trim();
        }

        private void TxtCustomCommand_KeyDown(object? sender, KeyEventArgs e)
        {
            // Enter sends the command and is marked handled so the text box does not process it
            // too.
            if (e.Key == Key.Enter)
            {
                BtnSendCustomCommand_Click(sender, e);
                e.Handled = true;
            }
        }

        private void OnDeviceModelChanged(object? sender, Services.DeviceModelChangedEventArgs e)
        {
            // Model changes may come from another thread and are re-posted to the UI thread.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => OnDeviceModelChanged(sender, e)), System.Windows.Threading.DispatcherPriority.Background);
                return;
            }

            ShowNotification(L("mw.device_detected", e.NewDeviceModel));
            ApplyDeviceConfigurations(e.NewDeviceModel);
        }

        private void ApplyDeviceConfigurations(string deviceModel)
        {
            // 防止启动阶段SerialPortManager先触发型号更新时跳过初始化
            if (!_isDeviceUiConfigInitialized)
            {
                EnsureDeviceUiConfigInitialized(deviceModel);
            }

            // 设置当前设备型号
            LanmeLia.Models.DeviceUIConfigService.SetCurrentDevice(deviceModel);
            CurrentDeviceUIConfig = LanmeLia.Models.DeviceUIConfigService.GetCurrentDeviceConfig();

            // 碰撞报警面板在框架中统一由选中型号决定（未选中则隐藏）
            IsCollisionAlarmVisible = LanmeLia.Models.DeviceUIConfigService.IsGroupBoxVisible("AlarmSettingView", "Collision Alarm");

            //  主动通知当前视图刷新配置状态
            ApplyConfigurationToChildViews(this.MainContentPanel.Content as DependencyObject);
        }

        private void RefreshDeviceUiConfiguration(string? modelOverride = null)
        {
            // 关闭或错误状态下强制回到Unknown，控件显隐/锁定按Unknown规则生效
            var hasOpenPort = LanmeLia.Services.SerialPortManager.CurrentOpenPort != null &&
                              LanmeLia.Services.SerialPortManager.CurrentOpenPort.IsOpen;

            // An override wins; otherwise an open port uses the manager's model and a closed one
            // uses "Unknown".
            var model = !string.IsNullOrWhiteSpace(modelOverride)
                ? modelOverride
                : (hasOpenPort ? LanmeLia.Services.SerialPortManager.CurrentDeviceModel : "Unknown");

            ApplyDeviceConfigurations(model);
        }

        // 窗口关闭时注销 SerialPortManager 事件并解除分组跟踪
        private void MainWindow_Closed(object? sender, EventArgs e)
        {
            // 注销设备型号变化事件
            LanmeLia.Services.SerialPortManager.DeviceModelChanged -= OnDeviceModelChanged;

            // 注销端口状态变化事件
            LanmeLia.Services.SerialPortManager.PortOpened -= UpdateDeviceStatus;
            // SerialPortManager's events are reached through the type, so without these removals
            // they would keep references to this window after it closed.
            LanmeLia.Services.SerialPortManager.PortClosed -= UpdateDeviceStatus;
            LanmeLia.Services.SerialPortManager.DeviceConnectionStatusChanged -= SerialPortManager_DeviceConnectionStatusChanged;
            LanmeLia.Services.SerialPortManager.PortOpened -= SerialPortManager_PortOpened;
            LanmeLia.Services.SerialPortManager.PortClosed -= SerialPortManager_PortClosed;

            // Tracked settings objects are unhooked so they no longer hold references to this
            // window through their PropertyChanged handlers.
            UnregisterTrackedGroupSources();
        }

        // 根据视图类型推断视图名称
        private string? GetViewNameFromType(Type viewType)
        {
            // 简单映射：可根据实际情况扩展或改为配置文件
            return viewType.Name switch
            {
                "SystemView" => "SystemView",
                "AlarmSettingView" => "AlarmSettingView",
                "DataAcquisitionView" => "DataAcquisitionView",
                "GPRSSettingsView" => "GPRSSettingsView",
                "SMSSettingsView" => "SMSSettingsView",
                "DeviceDetailPage" => "DeviceDetailView",
                "CustomCommandView" => "CustomCommandView",
                "FP_CommandBatchView" => "FP_CommandBatchView",
                "FP_DownloadBatchView" => "FP_DownloadBatchView",
                _ => null
            };
        }
    }
}
