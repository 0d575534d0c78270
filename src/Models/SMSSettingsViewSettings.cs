/*
 * Holds the SMS-related device settings as six change-notifying section objects, and turns them
 * into device text commands and back. The outer class builds every section in its constructor,
 * then localizes their tooltips through the shared lookup in SystemViewSettings. Outgoing commands
 * come from two places: each section formats its own set or delete command from its properties,
 * and GetAllQueryCommands gathers the query strings by reflection. A reply goes to
 * ParseBatchResponse, which picks the section from the query that produced it and hands that
 * section the raw text, so the section's properties are refreshed from the device.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace LanmeLia.Models
{

    /// <summary>
    /// SMS设置结构体
    /// </summary>
    public class SMSSettingsViewSettings : BaseConfig
    {
        /// <summary>
        /// Backing fields for the six sections. In this class they are written only through the
        /// property setters, so every replacement raises PropertyChanged under the public property
        /// name.
        /// </summary>
        private SosNumberConfig _sosNumbers;
        private CenterNumberConfig _centerNumber;
        private SmsAlarmMethodConfig _smsAlarmMethods;
        private SmsGeneralConfig _smsGeneral;
        private DelayDefenseConfig _delayDefense;
        private ServerConfig _server;

        /// <summary>
        /// Delegates to SystemViewSettings.LT, so SMS keys share its static English-defaults cache.
        /// The "tooltip.sms." prefix keeps these keys apart from the "tooltip.system." ones in that
        /// cache.
        /// </summary>
        private static string LT(string key, string fallback) => SystemViewSettings.LT(key, fallback);

        // Localized tooltips
        public string SmsMainTooltip { get; set; } = "Configure SMS settings including SOS numbers, center numbers, general SMS options and delay defense settings";

        /// <summary>
        /// Replacing a section swaps the whole object. The new object keeps its own initializer
        /// tooltips until ApplyLocalization is called again, because the setter does not re-run
        /// localization.
        /// </summary>
        public SosNumberConfig SosNumbers
        {
            get => _sosNumbers;
            set
            {
                _sosNumbers = value;
                OnPropertyChanged(nameof(SosNumbers));
            }
        }

        public CenterNumberConfig CenterNumber
        {
            get => _centerNumber;
            set
            {
                _centerNumber = value;
                OnPropertyChanged(nameof(CenterNumber));
            }
        }

        public SmsAlarmMethodConfig SmsAlarmMethods
        {
            get => _smsAlarmMethods;
            set
            {
                _smsAlarmMethods = value;
                OnPropertyChanged(nameof(SmsAlarmMethods));
            }
        }

        public SmsGeneralConfig SmsGeneral
        {
            get => _smsGeneral;
            set
            {
                _smsGeneral = value;
                OnPropertyChanged(nameof(SmsGeneral));
            }
        }

        public DelayDefenseConfig DelayDefense
        {
            get => _delayDefense;
            set
            {
                _delayDefense = value;
                OnPropertyChanged(nameof(DelayDefense));
            }
        }

        public ServerConfig Server
        {
            get => _server;
            set
            {
                _server = value;
                OnPropertyChanged(nameof(Server));
            }
        }

        /// <summary>
        /// The sections must exist before ApplyLocalization runs, because it dereferences each one.
        /// A null section there would throw a NullReferenceException.
        /// </summary>
        public SMSSettingsViewSettings()
        {
            SosNumbers = new SosNumberConfig();
            CenterNumber = new CenterNumberConfig();
            SmsAlarmMethods = new SmsAlarmMethodConfig();
            SmsGeneral = new SmsGeneralConfig();
            DelayDefense = new DelayDefenseConfig();
            Server = new ServerConfig();
            ApplyLocalization();
        }

        /// <summary>
        /// Each tooltip's current text is passed as the fallback. On the constructor's first pass
        /// that text is the English initializer, which LT stores for the key. A later call after a
        /// language change therefore falls back to that English text. SmsAlarmMethods has no
        /// tooltips and is not touched here.
        /// </summary>
        public void ApplyLocalization()
        {
            SmsMainTooltip = LT("tooltip.sms.main", SmsMainTooltip);
            SosNumbers.SosNumberConfigurationTooltip = LT("tooltip.sms.sos.configuration", SosNumbers.SosNumberConfigurationTooltip);
            SosNumbers.SosNumber1Tooltip = LT("tooltip.sms.sos.number1", SosNumbers.SosNumber1Tooltip);
            SosNumbers.SosNumber2Tooltip = LT("tooltip.sms.sos.number2", SosNumbers.SosNumber2Tooltip);
            SosNumbers.SosNumber3Tooltip = LT("tooltip.sms.sos.number3", SosNumbers.SosNumber3Tooltip);
            CenterNumber.CenterNumberConfigurationTooltip = LT("tooltip.sms.center.configuration", CenterNumber.CenterNumberConfigurationTooltip);
            CenterNumber.CenterNumber1Tooltip = LT("tooltip.sms.center.number1", CenterNumber.CenterNumber1Tooltip);
            CenterNumber.CenterNumber2Tooltip = LT("tooltip.sms.center.number2", CenterNumber.CenterNumber2Tooltip);
            CenterNumber.CenterNumber3Tooltip = LT("tooltip.sms.center.number3", CenterNumber.CenterNumber3Tooltip);
            SmsGeneral.SmsGeneralSettingsTooltip = LT("tooltip.sms.general.settings", SmsGeneral.SmsGeneralSettingsTooltip);
            SmsGeneral.SmsFormatTooltip = LT("tooltip.sms.general.format", SmsGeneral.SmsFormatTooltip);
            SmsGeneral.SmsLoggingStateTooltip = LT("tooltip.sms.general.logging", SmsGeneral.SmsLoggingStateTooltip);
            SmsGeneral.SmsResponseModeTooltip = LT("tooltip.sms.general.response_mode", SmsGeneral.SmsResponseModeTooltip);
            DelayDefense.DelayDefenseSettingsTooltip = LT("tooltip.sms.delay.settings", DelayDefense.DelayDefenseSettingsTooltip);
            DelayDefense.DelayTimeTooltip = LT("tooltip.sms.delay.time", DelayDefense.DelayTimeTooltip);
            Server.ServerConfigurationTooltip = LT("tooltip.sms.server.configuration", Server.ServerConfigurationTooltip);
            Server.UseDomainTooltip = LT("tooltip.sms.server.use_domain", Server.UseDomainTooltip);
            Server.DomainOrIpTooltip = LT("tooltip.sms.server.domain_or_ip", Server.DomainOrIpTooltip);
            Server.PortTooltip = LT("tooltip.sms.server.port", Server.PortTooltip);
            Server.ProtocolTooltip = LT("tooltip.sms.server.protocol", Server.ProtocolTooltip);
        }

        /// <summary>
        /// Lazily yields one query string for each section property whose declared type has a
        /// public parameterless GetQueryCommand. Here that finds SosNumbers, CenterNumber,
        /// DelayDefense and Server. The order follows reflection's property order, which is not
        /// guaranteed to match declaration order. Each result is meant to be sent to the device,
        /// and its reply is then passed back with the same string to ParseBatchResponse.
        /// </summary>
        public IEnumerable<string> GetAllQueryCommands()
        {
            // The filter keeps only properties typed as BaseConfig or a subclass, and skips any
            // whose current value is null. String tooltip properties such as SmsMainTooltip are
            // therefore excluded.
            var queryableConfigs = this.GetType().GetProperties()
                .Where(prop => typeof(BaseConfig).IsAssignableFrom(prop.PropertyType) && prop.GetValue(this) != null);
            foreach (var configProp in queryableConfigs)
            {
                var configInstance = configProp.GetValue(this) as BaseConfig;
                // The method is looked up on the property's declared type, not on the object's
                // runtime type. A section without a matching method is silently skipped.
                var getQueryCommandMethod = configProp.PropertyType.GetMethod("GetQueryCommand", Type.EmptyTypes);
                if (getQueryCommandMethod != null)
                {
                    // A result that is not a string becomes null through the "as" cast. It is then
                    // dropped by the whitespace check along with empty results.
                    var queryCommand = getQueryCommandMethod.Invoke(configInstance, null) as string;
                    if (!string.IsNullOrWhiteSpace(queryCommand))
                        yield return queryCommand;
                }
            }
        }

        /// <summary>
        /// Routes a reply by searching the query command, not the reply, for a section marker,
        /// ignoring case. The checks run in a fixed order and the first match wins. A command that
        /// matches none of them, for example one for SmsGeneral, is ignored. An empty or null reply
        /// returns before the command is examined.
        /// </summary>
        public void ParseBatchResponse(string deviceResponse, string queryCommand)
        {
            if (string.IsNullOrEmpty(deviceResponse))
                return;
            // The test is a substring match, so "SOS#" also matches any longer command that
            // contains it. The check order therefore matters whenever one marker could appear
            // inside another command.
            if (queryCommand.Contains("SOS#", StringComparison.OrdinalIgnoreCase))
            {
                this.SosNumbers.ParseResponse(deviceResponse);
                return;
            }
            if (queryCommand.Contains("CENTER#", StringComparison.OrdinalIgnoreCase))
            {
                this.CenterNumber.ParseResponse(deviceResponse);
                return;
            }
            if (queryCommand.Contains("DEFENSE#", StringComparison.OrdinalIgnoreCase))
            {
                this.DelayDefense.ParseResponse(deviceResponse);
                return;
            }
            if (queryCommand.Contains("SERVER#", StringComparison.OrdinalIgnoreCase))
            {
                this.Server.ParseResponse(deviceResponse);
                return;
            }
        }
    }

    /// <summary>
    /// SOS号码配置
    /// </summary>
    public class SosNumberConfig : BaseConfig
    {
        /// <summary>
        /// Backing fields for the three SOS slots. The constructor sets them to empty, so they are
        /// non-null from the start.
        /// </summary>
        private string _number1;
        private string _number2;
        private string _number3;

        #region Tooltip Properties
        public string SosNumberConfigurationTooltip { get; set; } = "Configure up to 3 emergency SOS contact numbers for device alerts and notifications";
        public string SosNumber1Tooltip { get; set; } = "Enter the first emergency SOS contact number with country code (e.g., 86123456789)";
        public string SosNumber2Tooltip { get; set; } = "Enter the second emergency SOS contact number with country code (e.g., 86123456789)";
        public string SosNumber3Tooltip { get; set; } = "Enter the third emergency SOS contact number with country code (e.g., 86123456789)";
        #endregion

        public string Number1
        {
            get => _number1;
            set
            {
                _number1 = value;
                OnPropertyChanged(nameof(Number1));
            }
        }

        public string Number2
        {
            get => _number2;
            set
            {
                _number2 = value;
                OnPropertyChanged(nameof(Number2));
            }
        }

        public string Number3
        {
            get => _number3;
            set
            {
                _number3 = value;
                OnPropertyChanged(nameof(Number3));
            }
        }

        /// <summary>
        /// Starts every slot empty rather than null. GenerateAddCommand then formats unset slots as
        /// empty fields instead of failing.
        /// </summary>
        public SosNumberConfig()
        {
            Number1 = string.Empty;
            Number2 = string.Empty;
            Number3 = string.Empty;
        }

        /// <summary>
        /// Parameterless and public, which is what GetAllQueryCommands looks for by reflection.
        /// </summary>
        public string GetQueryCommand() => "SOS#";

        /// <summary>
        /// 生成SOS号码设置命令
        /// </summary>
        public string GenerateAddCommand()
        {
            // All three slots go in one command, and empty slots still take their comma position.
            // For example, Number1 "123" with the other two slots empty gives "SOS,A,123,,#".
            return $"SOS,A,{Number1},{Number2},{Number3}#";
        }

        /// <summary>
        /// 生成SOS号码删除命令
        /// 删除所有SOS号码
        /// </summary>
        public string GenerateDeleteCommand()
        {
            // Always names slots 1, 2 and 3, whatever the current numbers are.
            return "SOS,D,1,2,3#";
        }

        /// <summary>
        /// The reply is passed with a ';' appended, together with the label "SOS number" and an
        /// expected count of 3. If nothing comes back, the existing numbers are left unchanged.
        /// Otherwise all three slots are overwritten: a missing or blank entry becomes an empty
        /// string, so a reply with only one value clears slots 2 and 3.
        /// </summary>
        public void ParseResponse(string deviceResponse)
        {
            var values = ExtractResponseValues(deviceResponse + ";", "SOS number", 3);
            if (values.Length == 0)
                return;
            Number1 = string.IsNullOrWhiteSpace(values[0]) ? string.Empty : values[0];
            Number2 = values.Length >= 2 && !string.IsNullOrWhiteSpace(values[1]) ? values[1] : string.Empty;
            Number3 = values.Length >= 3 && !string.IsNullOrWhiteSpace(values[2]) ? values[2] : string.Empty;
        }
    }

    /// <summary>
    /// 中心号码配置
    /// </summary>
    public class CenterNumberConfig : BaseConfig
    {
        /// <summary>
        /// Backing fields for the three center-number slots, initialised to empty by the
        /// constructor.
        /// </summary>
        private string _number1;
        private string _number2;
        private string _number3;

        #region Tooltip Properties
        public string CenterNumberConfigurationTooltip { get; set; } = "Configure up to 3 center numbers for device communication and command reception";
        public string CenterNumber1Tooltip { get; set; } = "Enter the primary center number for device communication (required for SMS/CALL alarms)";
        public string CenterNumber2Tooltip { get; set; } = "Enter the secondary center number for device communication (optional)";
        public string CenterNumber3Tooltip { get; set; } = "Enter the tertiary center number for device communication (optional)";
        #endregion

        public string Number1
        {
            get => _number1;
            set
            {
                _number1 = value;
                OnPropertyChanged(nameof(Number1));
            }
        }
        public string Number2
        {
            get => _number2;
            set
            {
                _number2 = value;
                OnPropertyChanged(nameof(Number2));
            }
        }
        public string Number3
        {
            get => _number3;
            set
            {
                _number3 = value;
                OnPropertyChanged(nameof(Number3));
            }
        }

        public CenterNumberConfig()
        {
            Number1 = string.Empty;
            Number2 = string.Empty;
            Number3 = string.Empty;
        }

        /// <summary>
        /// Matched by ParseBatchResponse through its "CENTER#" marker, and found by
        /// GetAllQueryCommands through reflection.
        /// </summary>
        public string GetQueryCommand() => "CENTER#";

        /// <summary>
        /// 生成中心号码设置命令列表
        /// </summary>
        public List<string> GenerateAddCommands()
        {
            // Unlike the SOS section, each slot gets its own command with slot code A, A2 or A3,
            // and a blank slot produces no command. For example, only Number1 "111" and Number3
            // "333" give ["CENTER,A,111#", "CENTER,A3,333#"]. With all slots blank the list is
            // empty.
            var commands = new List<string>();

            if (!string.IsNullOrWhiteSpace(Number1))
                commands.Add($"CENTER,A,{Number1}#");
            if (!string.IsNullOrWhiteSpace(Number2))
                commands.Add($"CENTER,A2,{Number2}#");
            if (!string.IsNullOrWhiteSpace(Number3))
                commands.Add($"CENTER,A3,{Number3}#");

            return commands;
        }
        /// <summary>
        /// 生成中心号码删除命令
        /// 删除所有中心号码
        /// </summary>
        public string GenerateDeleteCommand()
        {
            // Uses the same text as the first entry of GenerateDeleteCommands, so it covers only
            // the first slot code.
            return "CENTER,D#";
        }

        /// <summary>
        /// 生成中心号码删除命令列表
        /// </summary>
        public List<string> GenerateDeleteCommands()
        {
            // One delete command per slot code, always all three, in slot order.
            return new List<string> { "CENTER,D#", "CENTER,D2#", "CENTER,D3#" };
        }

        /// <summary>
        /// Unlike the SOS parser, this clears all three slots first, so any slot code missing from
        /// the reply ends up empty. The reply is read line by line. A line is used only when it
        /// contains "CENTER," followed by a slot code and ':'. If a code appears on several lines,
        /// the last one wins.
        /// </summary>
        public void ParseResponse(string deviceResponse)
        {
            if (string.IsNullOrEmpty(deviceResponse))
                return;

            // 清空现有值
            Number1 = string.Empty;
            Number2 = string.Empty;
            Number3 = string.Empty;

            // Splits on both CR and LF with empty entries removed, so "\r\n" endings yield no
            // blank lines.
            var lines = deviceResponse.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // The match is unanchored and ignores case. The alternation tries "A" first and
            // backtracks to "A2" or "A3" when the next character is not ':'. The optional group
            // takes the rest of the line, or "" when nothing follows the colon.
            var regex = new Regex(@"CENTER,(A|A2|A3):(?<number>.+)?", RegexOptions.IgnoreCase);

            foreach (var line in lines)
            {
                var match = regex.Match(line.Trim());
                if (match.Success)
                {
                    string prefix = match.Groups[1].Value.ToUpper();
                    // Strips every ';' and then trims. For example, "center,a2: 13800000000;"
                    // gives prefix "A2" and number "13800000000".
                    string number = match.Groups["number"].Value.Replace(";", "").Trim();

                    switch (prefix)
                    {
                        case "A":
                            Number1 = number;
                            break;
                        case "A2":
                            Number2 = number;
                            break;
                        case "A3":
                            Number3 = number;
                            break;
                    }
                }
            }
            // Keeps every slot a non-null string, with blank results stored as empty.
            Number1 = string.IsNullOrWhiteSpace(Number1) ? string.Empty : Number1;
            Number2 = string.IsNullOrWhiteSpace(Number2) ? string.Empty : Number2;
            Number3 = string.IsNullOrWhiteSpace(Number3) ? string.Empty : Number3;
        }
    }

    /// <summary>
    /// SMS警报方法配置
    /// </summary>
    public class SmsAlarmMethodConfig : BaseConfig
    {
        /// <summary>
        /// Backing fields for the five alarm upload methods. Each property setter raises
        /// PropertyChanged.
        /// </summary>
        private AlarmUploadMethod _vibrationAlarmMethod;
        private AlarmUploadMethod _sosAlarmMethod;
        private AlarmUploadMethod _lowBatteryAlarmMethod;
        private AlarmUploadMethod _overSpeedAlarmMethod;
        private AlarmUploadMethod _powerOffAlarmMethod;

        /// <summary>
        /// 震动警报上传方法
        /// </summary>
        public AlarmUploadMethod VibrationAlarmMethod
        {
            get => _vibrationAlarmMethod;
            set
            {
                _vibrationAlarmMethod = value;
                OnPropertyChanged(nameof(VibrationAlarmMethod));
            }
        }

        /// <summary>
        /// SOS警报上传方法
        /// </summary>
        public AlarmUploadMethod SosAlarmMethod
        {
            get => _sosAlarmMethod;
            set
            {
                _sosAlarmMethod = value;
                OnPropertyChanged(nameof(SosAlarmMethod));
            }
        }

        /// <summary>
        /// 低电量警报上传方法
        /// </summary>
        public AlarmUploadMethod LowBatteryAlarmMethod
        {
            get => _lowBatteryAlarmMethod;
            set
            {
                _lowBatteryAlarmMethod = value;
                OnPropertyChanged(nameof(LowBatteryAlarmMethod));
            }
        }

        /// <summary>
        /// 超速警报上传方法
        /// </summary>
        public AlarmUploadMethod OverSpeedAlarmMethod
        {
            get => _overSpeedAlarmMethod;
            set
            {
                _overSpeedAlarmMethod = value;
                OnPropertyChanged(nameof(OverSpeedAlarmMethod));
            }
        }

        /// <summary>
        /// 断电警报上传方法
        /// </summary>
        public AlarmUploadMethod PowerOffAlarmMethod
        {
            get => _powerOffAlarmMethod;
            set
            {
                _powerOffAlarmMethod = value;
                OnPropertyChanged(nameof(PowerOffAlarmMethod));
            }
        }

        /// <summary>
        /// Every alarm starts as SmsAndGprs. This section declares no GetQueryCommand or parser of
        /// its own, so the shown code only holds these values.
        /// </summary>
        public SmsAlarmMethodConfig()
        {
            VibrationAlarmMethod = AlarmUploadMethod.SmsAndGprs;
            SosAlarmMethod = AlarmUploadMethod.SmsAndGprs;
            LowBatteryAlarmMethod = AlarmUploadMethod.SmsAndGprs;
            OverSpeedAlarmMethod = AlarmUploadMethod.SmsAndGprs;
            PowerOffAlarmMethod = AlarmUploadMethod.SmsAndGprs;
        }
    }

    /// <summary>
    /// SMS通用设置配置
    /// </summary>
    public class SmsGeneralConfig : BaseConfig
    {
        /// <summary>
        /// Backing fields for the format, logging and response-mode choices.
        /// </summary>
        private SmsFormat _smsFormat;
        private SmsLoggingState _loggingState;
        private SmsResponseMode _responseMode;

        #region Tooltip Properties
        public string SmsGeneralSettingsTooltip { get; set; } = "Configure general SMS settings including format, logging and response modes";
        public string SmsFormatTooltip { get; set; } = "Select SMS command format: ASCII for readable text or Hex for hexadecimal format";
        public string SmsLoggingStateTooltip { get; set; } = "Enable or disable SMS command logging functionality";
        public string SmsResponseModeTooltip { get; set; } = "Configure SMS response mode: Always Respond or Respond to Center Only";
        #endregion

        /// <summary>
        /// 是否以Hex格式发送
        /// </summary>
        public SmsFormat SmsFormat
        {
            get => _smsFormat;
            set
            {
                _smsFormat = value;
                OnPropertyChanged(nameof(SmsFormat));
            }
        }

        /// <summary>
        /// SMS命令日志记录状态
        /// </summary>
        public SmsLoggingState LoggingState
        {
            get => _loggingState;
            set
            {
                _loggingState = value;
                OnPropertyChanged(nameof(LoggingState));
            }
        }

        /// <summary>
        /// 响应模式
        /// </summary>
        public SmsResponseMode ResponseMode
        {
            get => _responseMode;
            set
            {
                _responseMode = value;
                OnPropertyChanged(nameof(ResponseMode));
            }
        }

        /// <summary>
        /// This section declares no query, parse or command method, so ParseBatchResponse never
        /// updates these values.
        /// </summary>
        public SmsGeneralConfig()
        {
            SmsFormat = SmsFormat.Ascii; // 默认ASCII
            LoggingState = SmsLoggingState.Enabled; // 默认Enabled
            ResponseMode = SmsResponseMode.AlwaysRespond; // 默认Always Respond
        }
    }

    /// <summary>
    /// 延迟防御配置
    /// </summary>
    public class DelayDefenseConfig : BaseConfig
    {
        /// <summary>
        /// Stored in minutes as an unsigned value, so it can never be negative.
        /// </summary>
        private uint _delayTimeMin;

        #region Tooltip Properties
        public string DelayDefenseSettingsTooltip { get; set; } = "Configure delay defense settings to specify how long the device waits before taking defensive action";
        public string DelayTimeTooltip { get; set; } = "Set the delay time in minutes before defensive action is taken (range: 1-60 minutes)";
        #endregion

        public uint DelayTimeMin
        {
            get => _delayTimeMin;
            set
            {
                _delayTimeMin = value;
                OnPropertyChanged(nameof(DelayTimeMin));
            }
        }

        /// <summary>
        /// The default of 10 formats as "DEFENSE,10#" in GenerateCommand.
        /// </summary>
        public DelayDefenseConfig()
        {
            DelayTimeMin = 10;
        }

        /// <summary>
        /// The "DEFENSE#" text is also the marker ParseBatchResponse uses to route replies here.
        /// </summary>
        public string GetQueryCommand() => "DEFENSE#";

        /// <summary>
        /// 生成延迟防御设置命令
        /// </summary>
        public string GenerateCommand()
        {
            // The value is sent exactly as stored. This method applies no range check, unlike the
            // 1 and 60 bounds used when parsing.
            return $"DEFENSE,{DelayTimeMin}#";
        }

        /// <summary>
        /// Asks for a single value labelled "DEFENSE" from the reply with ';' appended. An empty
        /// result leaves the current delay unchanged.
        /// </summary>
        public void ParseResponse(string deviceResponse)
        {
            var values = ExtractResponseValues(deviceResponse + ";", "DEFENSE", 1);
            if (values.Length == 0)
                return;
            // The value is parsed with bounds 1 and 60. DelayTimeMin then takes whatever
            // TryParseUInt puts in its out parameter, because its return value is not consulted.
            TryParseUInt(values[0], out uint delayTime, 1, 60);
            DelayTimeMin = delayTime;
        }
    }

    /// <summary>
    /// 服务器配置
    /// </summary>
    public class ServerConfig : BaseConfig
    {
        /// <summary>
        /// Backing fields for the server target. The constructor gives them defaults: domain mode,
        /// empty address, port 9760 and TCP.
        /// </summary>
        private bool _useDomain;
        private string _domainOrIp;
        private uint _port;
        private GprsProtocol _protocol;

        #region Tooltip Properties
        public string ServerConfigurationTooltip { get; set; } = "Configure server connection settings for device communication";
        public string UseDomainTooltip { get; set; } = "Select whether to connect using domain name or IP address";
        public string DomainOrIpTooltip { get; set; } = "Enter the domain name or IP address for server connection";
        public string PortTooltip { get; set; } = "Enter the port number for server connection (valid range: 1-65535)";
        public string ProtocolTooltip { get; set; } = "Select the communication protocol for server connection (TCP or UDP)";
        #endregion

        /// <summary>
        /// 是否使用域名
        /// </summary>
        public bool UseDomain
        {
            get => _useDomain;
            set
            {
                _useDomain = value;
                OnPropertyChanged(nameof(UseDomain));
            }
        }

        /// <summary>
        /// 域名或IP地址
        /// </summary>
        public string DomainOrIp
        {
            get => _domainOrIp;
            set
            {
                _domainOrIp = value;
                OnPropertyChanged(nameof(DomainOrIp));
            }
        }

        /// <summary>
        /// 端口号
        /// </summary>
        public uint Port
        {
            get => _port;
            set
            {
                _port = value;
                OnPropertyChanged(nameof(Port));
            }
        }

        /// <summary>
        /// GPRS传输协议
        /// </summary>
        public GprsProtocol Protocol
        {
            get => _protocol;
            set
            {
                _protocol = value;
                OnPropertyChanged(nameof(Protocol));
            }
        }

        /// <summary>
        /// Because DomainOrIp starts empty, GenerateCommand returns "" until an address is entered.
        /// </summary>
        public ServerConfig()
        {
            UseDomain = true; // 默认使用域名
            DomainOrIp = string.Empty;
            Port = 9760; // 默认端口
            Protocol = GprsProtocol.Tcp; // 默认TCP协议
        }

        /// <summary>
        /// Routed back through ParseBatchResponse by its "SERVER#" marker.
        /// </summary>
        public string GetQueryCommand() => "SERVER#";

        /// <summary>
        /// Returns an empty string, not a command, when the address is blank or the port is 0 or
        /// above 65535. The uint type rules out negative ports. For example, UseDomain true,
        /// DomainOrIp "host" and Port 9760 give "SERVER,1,host,9760," followed by the protocol code
        /// and "#".
        /// </summary>
        public string GenerateCommand()
        {
            if (string.IsNullOrWhiteSpace(DomainOrIp) ||
                Port < 1 || Port > 65535)
            {
                return string.Empty;
            }

            int useDomainValue = UseDomain ? 1 : 0;
            // The enum's numeric value is sent as is, so the GprsProtocol values must match the
            // device codes: 0 is TCP and 1 is UDP, as ParseResponse reads them back.
            int protocolValue = (int)Protocol;

            return $"SERVER,{useDomainValue},{DomainOrIp},{Port},{protocolValue}#";
        }

        public void ParseResponse(string deviceResponse)
        {
            // The layout mirrors GenerateCommand's output: four comma-separated fields ended by
            // '#'. The address field cannot contain a comma. A reply in any other shape leaves
            // every property unchanged.
            string pattern = @"SERVER,(\d+),([^,]+),(\d+),(\d+)#";
            Match match = Regex.Match(deviceResponse, pattern, RegexOptions.IgnoreCase);

            // A successful match of this pattern always has five groups: the whole match plus four
            // captures.
            if (!match.Success || match.Groups.Count != 5)
                return;
            // Only a parsed value of 1 selects domain mode. Any other number means an IP address.
            TryParseInt(match.Groups[1].Value, out int useDomain);
            string domainOrIp = match.Groups[2].Value.Trim();
            // The port is parsed with bounds 1 and 65535, the same range GenerateCommand accepts.
            TryParseUInt(match.Groups[3].Value, out uint port, 1, 65535);
            TryParseInt(match.Groups[4].Value, out int protocol);
            // All four properties are assigned together, and only after the whole pattern has
            // matched.
            UseDomain = useDomain == 1;
            DomainOrIp = domainOrIp;
            Port = port;
            // 1 is read as UDP; any other value, including a parse failure, as TCP.
            Protocol = protocol == 1 ? GprsProtocol.Udp : GprsProtocol.Tcp;
        }
    }
}
