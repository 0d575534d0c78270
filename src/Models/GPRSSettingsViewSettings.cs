using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace LanmeLia.Models
{
    /// <summary>
    /// GPRS设置结构体：APN与服务器
    /// </summary>
    public class GPRSSettingsViewSettings
    {
        public ApnConfig APN { get; set; } = new();

        /// <summary>
        /// Server entries; each sends its own SERVER command.
        /// </summary>
        public ObservableCollection<ServerConfig> Servers { get; set; } = new() { new ServerConfig() };

        /// <summary>
        /// Servers with a blank address or a port out of range give no command and are left out.
        /// </summary>
        public IEnumerable<string> GenerateServerCommands()
        {
            return Servers.Select(server => server.GenerateCommand()).Where(command => !string.IsNullOrWhiteSpace(command));
        }

        /// <summary>
        /// The APN queries, then SERVER#, whose reply goes to the first server.
        /// </summary>
        public IEnumerable<string> GetAllQueryCommands()
        {
            foreach (var query in APN.GetAllQueryCommands())
                yield return query;
            if (Servers.Count > 0)
                yield return Servers[0].GetQueryCommand();
        }

        public void ParseBatchResponse(string deviceResponse, string queryCommand)
        {
            if (string.IsNullOrEmpty(deviceResponse))
                return;
            if (queryCommand.Contains("SERVER#", StringComparison.OrdinalIgnoreCase))
                Servers.FirstOrDefault()?.ParseResponse(deviceResponse);
            else
                APN.ParseResponse(deviceResponse);
        }
    }

    /// <summary>
    /// APN配置
    /// Commands: APNAUTO,0/1# (take the APN from the SIM card), APN,name# and APN,name,user,password#
    /// Queries: APNAUTO#, reply APNAUTO:1; APN#, reply APN:name,user,password
    /// </summary>
    public class ApnConfig : BaseConfig, AppRootSettings.IMultiCommandConfig, IQueryableConfig
    {
        private AdaptiveSwitchState _apnAdaptive;
        private string _apnName = string.Empty;
        private string _apnUserName = string.Empty;
        private string _apnPassword = string.Empty;

        public AdaptiveSwitchState ApnAdaptive { get => _apnAdaptive; set { _apnAdaptive = value; OnPropertyChanged(); } }
        public string ApnName { get => _apnName; set { _apnName = value; OnPropertyChanged(); } }
        public string ApnUserName { get => _apnUserName; set { _apnUserName = value; OnPropertyChanged(); } }
        public string ApnPassword { get => _apnPassword; set { _apnPassword = value; OnPropertyChanged(); } }

        public ApnConfig()
        {
            ApnAdaptive = AdaptiveSwitchState.On;
        }

        public string GetQueryCommand() => "APN#";

        public IEnumerable<string> GetAllQueryCommands()
        {
            yield return "APNAUTO#";
            yield return GetQueryCommand();
        }

        public string GenerateAdaptiveCommand() => $"APNAUTO,{(int)ApnAdaptive}#";

        public string GenerateApnNameCommand() => $"APN,{ApnName}#";

        public string GenerateApnNameUserPwdCommand() => $"APN,{ApnName},{ApnUserName},{ApnPassword}#";

        /// <summary>
        /// An APN reply sets all three fields; a user or password it lacks becomes empty.
        /// </summary>
        public void ParseResponse(string deviceResponse)
        {
            string[] adaptive = ExtractResponseValues(deviceResponse + ";", "APNAUTO", 1);
            if (adaptive.Length > 0)
            {
                ApnAdaptive = adaptive[0] == "1" ? AdaptiveSwitchState.On : AdaptiveSwitchState.Off;
                return;
            }

            string[] values = ExtractResponseValues(deviceResponse + ";", "APN", 3);
            if (values.Length == 0)
                return;
            ApnName = values[0];
            ApnUserName = values[1];
            ApnPassword = values[2];
        }
    }
}
