using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Reflection;
using System.Threading.Tasks;
using LanmeLia.Helpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace LanmeLia.Models
{
    /// <summary>
    /// 所有设置的根对象：各页面的设置和程序自身的记忆值，保存为 Config/settings.json
    /// </summary>
    public class AppRootSettings : BaseConfig
    {
        /// <summary>
        /// A config that needs more than one query to be read back.
        /// </summary>
        public interface IMultiCommandConfig
        {
            IEnumerable<string> GetAllQueryCommands();
        }

        /// <summary>
        /// Raised after each reply of a load from the device with (step, total steps).
        /// </summary>
        public static event Action<int, int>? OnConfigLoadProgress;

        /// <summary>
        /// The program's own settings file, Config/settings.json under the application folder.
        /// </summary>
        public static string SettingsFilePath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config", "settings.json");

        private static AppRootSettings? _instance;

        /// <summary>
        /// Read from the settings file on first use; defaults when there is none or it cannot be read.
        /// </summary>
        public static AppRootSettings Instance => _instance ??= LoadSaved();

        /// <summary>
        /// Replace creates nested objects and lists afresh, so a default list item is not kept
        /// beside the loaded ones. Tooltips are texts of the current language, not settings.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            ContractResolver = new SettingsContractResolver()
        };

        private SystemViewSettings _systemView = new();
        private GPRSSettingsViewSettings _gprsView = new();
        private SMSSettingsViewSettings _smsView = new();
        private AlarmSettingViewSettings _alarmView = new();
        private DataAcquisitionViewSettings _dataAcqView = new();
        private CustomCommandViewSettings _customCommandView = new();
        private bool _logPanelVisible = true;
        private bool _detailPageRefreshGuideCompleted;

        public SystemViewSettings SystemView { get => _systemView; set { _systemView = value; OnPropertyChanged(); } }
        public GPRSSettingsViewSettings GprsView { get => _gprsView; set { _gprsView = value; OnPropertyChanged(); } }
        public SMSSettingsViewSettings SmsView { get => _smsView; set { _smsView = value; OnPropertyChanged(); } }
        public AlarmSettingViewSettings AlarmView { get => _alarmView; set { _alarmView = value; OnPropertyChanged(); } }
        public DataAcquisitionViewSettings DataAcqView { get => _dataAcqView; set { _dataAcqView = value; OnPropertyChanged(); } }
        public CustomCommandViewSettings CustomCommandView { get => _customCommandView; set { _customCommandView = value; OnPropertyChanged(); } }

        /// <summary>
        /// A change on the live instance is written to the settings file at once, so it holds at
        /// the next start.
        /// </summary>
        public bool LogPanelVisible
        {
            get => _logPanelVisible;
            set
            {
                if (_logPanelVisible == value)
                    return;
                _logPanelVisible = value;
                OnPropertyChanged();
                if (ReferenceEquals(this, _instance))
                    SaveLogPanelVisible(value);
            }
        }

        public bool DetailPageRefreshGuideCompleted
        {
            get => _detailPageRefreshGuideCompleted;
            set { _detailPageRefreshGuideCompleted = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Number of queries a load from the device sends.
        /// </summary>
        [JsonIgnore]
        public int ConfigLoadTotalSteps => GetLoadQueries().Count;

        public void ApplyLocalization()
        {
            SystemView.ApplyLocalization();
            SmsView.ApplyLocalization();
            AlarmView.ApplyLocalization();
            DataAcqView.ApplyLocalization();
        }

        public void SaveToJson(string filePath)
        {
            var directory = Path.GetDirectoryName(Path.GetFullPath(filePath));
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);
            File.WriteAllText(filePath, JsonConvert.SerializeObject(this, JsonSettings));
        }

        /// <summary>
        /// Tooltips are not in the file, so the loaded views get them from the current language.
        /// </summary>
        public static AppRootSettings LoadFromJson(string filePath)
        {
            var settings = JsonConvert.DeserializeObject<AppRootSettings>(File.ReadAllText(filePath), JsonSettings) ?? new AppRootSettings();
            settings.ApplyLocalization();
            return settings;
        }

        /// <summary>
        /// Takes over the loaded views and values; bindings and change tracking must attach to the
        /// new view objects.
        /// </summary>
        public void UpdateFromLoadedInstance(AppRootSettings loaded)
        {
            SystemView = loaded.SystemView;
            GprsView = loaded.GprsView;
            SmsView = loaded.SmsView;
            AlarmView = loaded.AlarmView;
            DataAcqView = loaded.DataAcqView;
            CustomCommandView = loaded.CustomCommandView;
            LogPanelVisible = loaded.LogPanelVisible;
            DetailPageRefreshGuideCompleted = loaded.DetailPageRefreshGuideCompleted;
        }

        /// <summary>
        /// Sends every query of every view in turn, hands each reply to the config or view that
        /// asked, logs both and raises OnConfigLoadProgress after each. Each exchange runs off the
        /// calling thread; parsing and the event run back on the caller's context.
        /// </summary>
        public async Task LoadAllFromDeviceAsync(SerialPort port, SerialPortHelper helper, Action<string> log)
        {
            var queries = GetLoadQueries();
            for (int i = 0; i < queries.Count; i++)
            {
                var (query, parse) = queries[i];
                log($"[Sent]: {query}");
                string response = await Task.Run(() => helper.SendAndGetResponse(port, query)) ?? string.Empty;
                log($"[Receive]: {response.Trim()}");
                parse(response);
                OnConfigLoadProgress?.Invoke(i + 1, queries.Count);
            }
        }

        /// <summary>
        /// Every query with the parser of its reply. System and data acquisition configs parse their
        /// own replies; the GPRS, SMS and alarm views route each reply by the query that asked.
        /// </summary>
        private List<(string Query, Action<string> Parse)> GetLoadQueries()
        {
            var queries = new List<(string Query, Action<string> Parse)>();

            void AddConfigs(IEnumerable<IQueryableConfig> configs)
            {
                foreach (var config in configs)
                {
                    var configQueries = config is IMultiCommandConfig multi ? multi.GetAllQueryCommands() : new[] { config.GetQueryCommand() };
                    foreach (var query in configQueries)
                        queries.Add((query, config.ParseResponse));
                }
            }

            void AddView(IEnumerable<string> viewQueries, Action<string, string> parseBatchResponse)
            {
                foreach (var query in viewQueries)
                    queries.Add((query, response => parseBatchResponse(response, query)));
            }

            AddConfigs(SystemView.GetQueryableConfigs());
            AddView(GprsView.GetAllQueryCommands(), GprsView.ParseBatchResponse);
            AddView(SmsView.GetAllQueryCommands(), SmsView.ParseBatchResponse);
            AddView(AlarmView.GetAllQueryCommands(), AlarmView.ParseBatchResponse);
            AddConfigs(DataAcqView.GetQueryableConfigs());
            return queries;
        }

        private static AppRootSettings LoadSaved()
        {
            try
            {
                if (File.Exists(SettingsFilePath))
                    return LoadFromJson(SettingsFilePath);
            }
            catch (Exception)
            {
                // A damaged file leaves the defaults in place.
            }
            return new AppRootSettings();
        }

        /// <summary>
        /// Writes the flag into the settings file and leaves the settings saved there as they are,
        /// since closing the port restores them from that file. A failed write only loses the flag.
        /// </summary>
        private static void SaveLogPanelVisible(bool visible)
        {
            try
            {
                var saved = File.Exists(SettingsFilePath) ? LoadFromJson(SettingsFilePath) : new AppRootSettings();
                saved.LogPanelVisible = visible;
                saved.SaveToJson(SettingsFilePath);
            }
            catch (Exception)
            {
            }
        }

        private sealed class SettingsContractResolver : DefaultContractResolver
        {
            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var property = base.CreateProperty(member, memberSerialization);
                if (property.PropertyName != null && property.PropertyName.EndsWith("Tooltip", StringComparison.Ordinal))
                    property.Ignored = true;
                return property;
            }
        }
    }
}
