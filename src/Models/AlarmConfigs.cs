/*
 * Holds six device alarm settings, and each one converts its properties to a text command and
 * reads them back from a device reply. Each class pairs a fixed query string from GetQueryCommand
 * with a GenerateCommand that writes the current values as comma-separated fields ending in '#'.
 * In those commands the switch is written as ON or OFF and the upload method as its integer value.
 * ParseResponse goes the other way: it has the base class pull the fields after the command key,
 * then sets the properties. Each setter raises PropertyChanged so bound views refresh; the tooltip
 * strings are plain text with no notification.
 */
using System;

namespace LanmeLia.Models
{
    /// <summary>
    /// 碰撞报警配置类
    /// </summary>
    public class CollisionAlarmConfig : BaseConfig, IQueryableConfig
    {
        private bool _isEnabled;
        private AlarmUploadMethod _uploadMethod;
        /// <summary>
        /// Held in milligrams per the summary; ParseResponse clamps device values to 10..1024, but
        /// the setter itself accepts any value.
        /// </summary>
        private uint _collisionThreshold;

        /// <summary>
        /// 是否开启碰撞报警
        /// </summary>
        public bool IsEnabled
        {
            get => _isEnabled;
            set { _isEnabled = value; OnPropertyChanged(nameof(IsEnabled)); }
        }

        /// <summary>
        /// 上传报警方式
        /// </summary>
        public AlarmUploadMethod UploadMethod
        {
            get => _uploadMethod;
            set { _uploadMethod = value; OnPropertyChanged(nameof(UploadMethod)); }
        }

        /// <summary>
        /// 碰撞阈值 (10~1024 mg)
        /// </summary>
        public uint CollisionThreshold
        {
            get => _collisionThreshold;
            set { _collisionThreshold = value; OnPropertyChanged(nameof(CollisionThreshold)); }
        }

        /// <summary>
        /// 碰撞报警控件提示信息
        /// </summary>
        public string CollisionAlarmControlTooltip { get; set; } = "Configure collision detection and alarm settings";

        /// <summary>
        /// 碰撞报警开关提示信息
        /// </summary>
        public string CollisionAlarmSwitchTooltip { get; set; } = "Enable or disable collision alarm functionality";

        /// <summary>
        /// 碰撞报警上传方式提示信息
        /// </summary>
        public string CollisionAlarmUploadMethodTooltip { get; set; } = "Select the method for uploading collision alarm data";

        /// <summary>
        /// Defaults go through the setters, so each one raises PropertyChanged, though nothing can
        /// be subscribed yet during construction.
        /// </summary>
        public CollisionAlarmConfig()
        {
            IsEnabled = false;
            UploadMethod = AlarmUploadMethod.GprsOnly;
            CollisionThreshold = 720;
        }

        /// <summary>
        /// The query is the bare key with the '#' terminator; the reply it brings back is meant for
        /// ParseResponse.
        /// </summary>
        public string GetQueryCommand() => "COLLIDEALM#";

        /// <summary>
        /// Field order is switch, upload method, threshold; with the defaults this gives
        /// COLLIDEALM,OFF,&lt;method number&gt;,720#, and ParseResponse reads the same positions.
        /// </summary>
        public string GenerateCommand()
            => $"COLLIDEALM,{(IsEnabled ? "ON" : "OFF")},{(int)UploadMethod},{CollisionThreshold}#";

        public void ParseResponse(string deviceResponse)
        {
            // Appending ';' gives the base-class pattern a terminator after the last value:
            // 'COLLIDEALM:ON,1,720' yields ON, 1 and 720, and with a count of 3 any missing slots
            // are padded with empty strings.
            var values = ExtractResponseValues(deviceResponse + ";", "COLLIDEALM", 3);
            // An empty array means the key was not found in the reply, so every property keeps its
            // value.
            if (values.Length < 3) return;

            // The switch reads as on for "1" or for "ON" (any case), the form the command sends;
            // any other text turns the alarm off.
            IsEnabled = values[0] == "1" || string.Equals(values[0], "ON", StringComparison.OrdinalIgnoreCase);
            // TryParse accepts a member name or a number; IsDefined then rejects numbers that name
            // no member, so the previous method stays in place.
            if (Enum.TryParse<AlarmUploadMethod>(values[1], out var method) && Enum.IsDefined(typeof(AlarmUploadMethod), method))
                UploadMethod = method;
            // The threshold is clamped to 10..1024, so 2000 becomes 1024 and 5 becomes 10; text
            // that is not a number makes the helper yield its minimum, so the next line sets 10.
            TryParseUInt(values[2], out var threshold, min: 10u, max: 1024u);
            CollisionThreshold = threshold;
        }
    }

    /// <summary>
    /// ACC变化报警配置类
    /// </summary>
    public class AccChangeAlarmConfig : BaseConfig, IQueryableConfig
    {
        private bool _isEnabled;
        private AlarmUploadMethod _uploadMethod;

        /// <summary>
        /// 是否开启ACC变化报警
        /// </summary>
        public bool IsEnabled
        {
            get => _isEnabled;
            set { _isEnabled = value; OnPropertyChanged(nameof(IsEnabled)); }
        }

        /// <summary>
        /// 上传报警方式
        /// </summary>
        public AlarmUploadMethod UploadMethod
        {
            get => _uploadMethod;
            set { _uploadMethod = value; OnPropertyChanged(nameof(UploadMethod)); }
        }

        /// <summary>
        /// ACC变化报警控件提示信息
        /// </summary>
        public string AccChangeAlarmControlTooltip { get; set; } = "Configure ACC (accessory power) change detection and alarm settings";

        /// <summary>
        /// ACC变化报警开关提示信息
        /// </summary>
        public string AccChangeAlarmSwitchTooltip { get; set; } = "Enable or disable ACC change alarm functionality";

        /// <summary>
        /// ACC变化报警上传方式提示信息
        /// </summary>
        public string AccChangeAlarmUploadMethodTooltip { get; set; } = "Select the method for uploading ACC change alarm data";

        /// <summary>
        /// Unlike the other alarms here, this one starts enabled.
        /// </summary>
        public AccChangeAlarmConfig()
        {
            IsEnabled = true;
            UploadMethod = AlarmUploadMethod.GprsOnly;
        }

        public string GetQueryCommand() => "ACCALM#";

        /// <summary>
        /// When off, only the switch is sent and the upload method is left out, giving ACCALM,OFF#;
        /// when on, the method follows as its integer value.
        /// </summary>
        public string GenerateCommand()
        {
            if (!IsEnabled) return "ACCALM,OFF#";
            return $"ACCALM,ON,{(int)UploadMethod}#";
        }

        public void ParseResponse(string deviceResponse)
        {
            // A reply carrying only OFF gets its second slot padded empty, so the enum parse below
            // fails and the upload method stays unchanged.
            var values = ExtractResponseValues(deviceResponse + ";", "ACCALM", 2);
            if (values.Length < 2) return;

            // Only 'ON', in any case, counts as enabled here; a '1' reads as off, unlike the
            // collision alarm.
            IsEnabled = string.Equals(values[0], "ON", StringComparison.OrdinalIgnoreCase);
            if (Enum.TryParse<AlarmUploadMethod>(values[1], out var method) && Enum.IsDefined(typeof(AlarmUploadMethod), method))
                UploadMethod = method;
        }
    }

    /// <summary>
    /// 发动机怠速报警配置类
    /// </summary>
    public class EngineIdleAlarmConfig : BaseConfig, IQueryableConfig
    {
        private bool _isEnabled;
        private AlarmUploadMethod _uploadMethod;
        private uint _idleDurationSec;

        /// <summary>
        /// 是否开启怠速报警
        /// </summary>
        public bool IsEnabled
        {
            get => _isEnabled;
            set { _isEnabled = value; OnPropertyChanged(nameof(IsEnabled)); }
        }

        /// <summary>
        /// 上传报警方式
        /// </summary>
        public AlarmUploadMethod UploadMethod
        {
            get => _uploadMethod;
            set { _uploadMethod = value; OnPropertyChanged(nameof(UploadMethod)); }
        }

        /// <summary>
        /// 怠速持续时间(秒Sec)
        /// </summary>
        public uint IdleDurationSec
        {
            get => _idleDurationSec;
            set { _idleDurationSec = value; OnPropertyChanged(nameof(IdleDurationSec)); }
        }

        /// <summary>
        /// 发动机怠速报警控件提示信息
        /// </summary>
        public string EngineIdleAlarmControlTooltip { get; set; } = "Configure engine idle detection and alarm settings";

        /// <summary>
        /// 发动机怠速报警开关提示信息
        /// </summary>
        public string EngineIdleAlarmSwitchTooltip { get; set; } = "Enable or disable engine idle alarm functionality";

        /// <summary>
        /// 发动机怠速报警上传方式提示信息
        /// </summary>
        public string EngineIdleAlarmUploadMethodTooltip { get; set; } = "Select the method for uploading engine idle alarm data";

        public EngineIdleAlarmConfig()
        {
            IsEnabled = false;
            UploadMethod = AlarmUploadMethod.GprsOnly;
            IdleDurationSec = 60;
        }

        public string GetQueryCommand() => "IDLEALM#";

        /// <summary>
        /// Duration comes before the upload method here, the reverse of the collision command, so
        /// ParseResponse reads the duration from index 1 and the method from index 2.
        /// </summary>
        public string GenerateCommand()
            => $"IDLEALM,{(IsEnabled ? "ON" : "OFF")},{IdleDurationSec},{(int)UploadMethod}#";

        public void ParseResponse(string deviceResponse)
        {
            var values = ExtractResponseValues(deviceResponse + ";", "IDLEALM", 3);
            if (values.Length < 3) return;

            IsEnabled = string.Equals(values[0], "ON", StringComparison.OrdinalIgnoreCase);
            if (Enum.TryParse<AlarmUploadMethod>(values[2], out var method) && Enum.IsDefined(typeof(AlarmUploadMethod), method))
                UploadMethod = method;
            // Duration has a floor of 60 seconds and no ceiling: '30' becomes 60, and text that is
            // not a number also yields 60, which is then assigned.
            TryParseUInt(values[1], out var duration, min: 60u);
            IdleDurationSec = duration;
        }
    }

    /// <summary>
    /// 发动机熄火/点火报警配置类
    /// </summary>
    public class EngineOnOffAlarmConfig : BaseConfig, IQueryableConfig
    {
        private bool _isEnabled;
        private AlarmUploadMethod _uploadMethod;
        private uint _startVoltageMv;
        private uint _shutdownVoltageMv;
        private uint _voltageOffsetMv;
        private uint _durationSec;

        /// <summary>
        /// 是否开启发动机熄火/点火报警
        /// </summary>
        public bool IsEnabled
        {
            get => _isEnabled;
            set { _isEnabled = value; OnPropertyChanged(nameof(IsEnabled)); }
        }

        /// <summary>
        /// 上传报警方式
        /// </summary>
        public AlarmUploadMethod UploadMethod
        {
            get => _uploadMethod;
            set { _uploadMethod = value; OnPropertyChanged(nameof(UploadMethod)); }
        }

        /// <summary>
        /// 启动电压阈值（单位 mV）
        /// </summary>
        public uint StartVoltageMv
        {
            get => _startVoltageMv;
            set { _startVoltageMv = value; OnPropertyChanged(nameof(StartVoltageMv)); }
        }

        /// <summary>
        /// 熄火电压阈值（单位 mV）
        /// </summary>
        public uint ShutdownVoltageMv
        {
            get => _shutdownVoltageMv;
            set { _shutdownVoltageMv = value; OnPropertyChanged(nameof(ShutdownVoltageMv)); }
        }

        /// <summary>
        /// 电压偏移（单位 mV）
        /// </summary>
        public uint VoltageOffsetMv
        {
            get => _voltageOffsetMv;
            set { _voltageOffsetMv = value; OnPropertyChanged(nameof(VoltageOffsetMv)); }
        }

        /// <summary>
        /// 持续时间(秒)
        /// </summary>
        public uint DurationSec
        {
            get => _durationSec;
            set { _durationSec = value; OnPropertyChanged(nameof(DurationSec)); }
        }

        /// <summary>
        /// 发动机熄火/点火报警控件提示信息
        /// </summary>
        public string EngineOnOffAlarmControlTooltip { get; set; } = "Configure engine on/off state change detection and alarm settings";

        /// <summary>
        /// 发动机熄火/点火报警开关提示信息
        /// </summary>
        public string EngineOnOffAlarmSwitchTooltip { get; set; } = "Enable or disable engine on/off alarm functionality";

        /// <summary>
        /// 发动机熄火/点火报警上传方式提示信息
        /// </summary>
        public string EngineOnOffAlarmUploadMethodTooltip { get; set; } = "Select the method for uploading engine on/off alarm data";

        public EngineOnOffAlarmConfig()
        {
            IsEnabled = false;
            UploadMethod = AlarmUploadMethod.GprsOnly;
            // Defaults are 13400 mV for start, 12500 mV for shutdown, a 500 mV offset and 5
            // seconds.
            StartVoltageMv = 13400;
            ShutdownVoltageMv = 12500;
            VoltageOffsetMv = 500;
            DurationSec = 5;
        }

        public string GetQueryCommand() => "VEHALM#";

        /// <summary>
        /// Six fields follow the key: switch, start voltage, shutdown voltage, offset, duration,
        /// then upload method, which ParseResponse reads from indexes 0 to 5 in that order.
        /// </summary>
        public string GenerateCommand()
            => $"VEHALM,{(IsEnabled ? "ON" : "OFF")},{StartVoltageMv},{ShutdownVoltageMv},{VoltageOffsetMv},{DurationSec},{(int)UploadMethod}#";

        public void ParseResponse(string deviceResponse)
        {
            var values = ExtractResponseValues(deviceResponse + ";", "VEHALM", 6);
            if (values.Length < 6) return;

            IsEnabled = string.Equals(values[0], "ON", StringComparison.OrdinalIgnoreCase);
            if (Enum.TryParse<AlarmUploadMethod>(values[5], out var method) && Enum.IsDefined(typeof(AlarmUploadMethod), method))
                UploadMethod = method;
            // Each number is assigned only when it parses and none is range-limited, so a blank or
            // non-numeric field leaves the previous value in place.
            if (TryParseUInt(values[1], out var startV)) StartVoltageMv = startV;
            if (TryParseUInt(values[2], out var shutV)) ShutdownVoltageMv = shutV;
            if (TryParseUInt(values[3], out var offset)) VoltageOffsetMv = offset;
            if (TryParseUInt(values[4], out var dur)) DurationSec = dur;
        }
    }

    /// <summary>
    /// 外部电源报警配置
    /// </summary>
    public class ExternalPowerAlarmConfig : BaseConfig, IQueryableConfig
    {
        private bool _isEnabled;
        private AlarmUploadMethod _uploadMethod;

        /// <summary>
        /// 是否开启外部电源报警
        /// </summary>
        public bool IsEnabled
        {
            get => _isEnabled;
            set { _isEnabled = value; OnPropertyChanged(nameof(IsEnabled)); }
        }

        /// <summary>
        /// 上传报警方式
        /// </summary>
        public AlarmUploadMethod UploadMethod
        {
            get => _uploadMethod;
            set { _uploadMethod = value; OnPropertyChanged(nameof(UploadMethod)); }
        }

        /// <summary>
        /// 外部电源报警控件提示信息
        /// </summary>
        public string ExternalPowerAlarmControlTooltip { get; set; } = "Configure external power supply alarm settings";

        /// <summary>
        /// 外部电源报警开关提示信息
        /// </summary>
        public string ExternalPowerAlarmSwitchTooltip { get; set; } = "Enable or disable external power alarm functionality";

        /// <summary>
        /// 外部电源报警上传方式提示信息
        /// </summary>
        public string ExternalPowerAlarmUploadMethodTooltip { get; set; } = "Select the method for uploading external power alarm data";

        public ExternalPowerAlarmConfig()
        {
            IsEnabled = false;
            UploadMethod = AlarmUploadMethod.GprsOnly;
        }

        /// <summary>
        /// The same key serves for query and set; the reply fields are the switch, then the upload
        /// method.
        /// </summary>
        public string GetQueryCommand() => "POWERONALM#";

        public string GenerateCommand()
            => $"POWERONALM,{(IsEnabled ? "ON" : "OFF")},{(int)UploadMethod}#";

        public void ParseResponse(string deviceResponse)
        {
            var values = ExtractResponseValues(deviceResponse + ";", "POWERONALM", 2);
            if (values.Length < 2) return;

            IsEnabled = string.Equals(values[0], "ON", StringComparison.OrdinalIgnoreCase);
            if (Enum.TryParse<AlarmUploadMethod>(values[1], out var method) && Enum.IsDefined(typeof(AlarmUploadMethod), method))
                UploadMethod = method;
        }
    }

    /// <summary>
    /// 标准化速度报警配置类
    /// </summary>
    public class NormalizedSpeedAlarmConfig : BaseConfig, IQueryableConfig
    {
        private bool _isEnabled;
        private AlarmUploadMethod _uploadMethod;
        private uint _bSeconds;
        private uint _cSpeedKmh;

        /// <summary>
        /// 是否开启标准化速度报警
        /// </summary>
        public bool IsEnabled
        {
            get => _isEnabled;
            set { _isEnabled = value; OnPropertyChanged(nameof(IsEnabled)); }
        }

        /// <summary>
        /// 上传报警方式
        /// </summary>
        public AlarmUploadMethod UploadMethod
        {
            get => _uploadMethod;
            set { _uploadMethod = value; OnPropertyChanged(nameof(UploadMethod)); }
        }

        /// <summary>
        /// 持续时间阈值B（5-600秒）
        /// </summary>
        public uint BSeconds
        {
            get => _bSeconds;
            set { _bSeconds = value; OnPropertyChanged(nameof(BSeconds)); }
        }

        /// <summary>
        /// 速度阈值C（1-255 km/h）
        /// </summary>
        public uint CSpeedKmh
        {
            get => _cSpeedKmh;
            set { _cSpeedKmh = value; OnPropertyChanged(nameof(CSpeedKmh)); }
        }

        /// <summary>
        /// 标准化速度报警控件提示信息
        /// </summary>
        public string NormalizedSpeedAlarmControlTooltip { get; set; } = "Configure normalized speed detection and alarm settings";

        /// <summary>
        /// 标准化速度报警开关提示信息
        /// </summary>
        public string NormalizedSpeedAlarmSwitchTooltip { get; set; } = "Enable or disable normalized speed alarm functionality";

        /// <summary>
        /// 标准化速度报警上传方式提示信息
        /// </summary>
        public string NormalizedSpeedAlarmUploadMethodTooltip { get; set; } = "Select the method for uploading normalized speed alarm data";

        public NormalizedSpeedAlarmConfig()
        {
            IsEnabled = false;
            UploadMethod = AlarmUploadMethod.GprsOnly;
            BSeconds = 30;
            CSpeedKmh = 120;
        }

        public string GetQueryCommand() => "NSPEEDALM#";

        /// <summary>
        /// Sends switch, duration, speed, then upload method; with the defaults this is
        /// NSPEEDALM,OFF,30,120,&lt;method number&gt;#.
        /// </summary>
        public string GenerateCommand()
            => $"NSPEEDALM,{(IsEnabled ? "ON" : "OFF")},{BSeconds},{CSpeedKmh},{(int)UploadMethod}#";

        public void ParseResponse(string deviceResponse)
        {
            var values = ExtractResponseValues(deviceResponse + ";", "NSPEEDALM", 4);
            if (values.Length == 0) return;

            IsEnabled = string.Equals(values[0], "ON", StringComparison.OrdinalIgnoreCase);
            // A reply that reads off stops here, so duration, speed and upload method keep their
            // earlier values instead of being taken from the reply.
            if (!IsEnabled) return;

            // Values are clamped rather than rejected, so 3 seconds becomes 5 and 300 km/h becomes
            // 255; a field that is not a number leaves the property as it was.
            if (values.Length >= 2 && TryParseUInt(values[1], out var b, min: 5u, max: 600u))
                BSeconds = b;
            if (values.Length >= 3 && TryParseUInt(values[2], out var c, min: 1u, max: 255u))
                CSpeedKmh = c;
            if (values.Length >= 4 && Enum.TryParse<AlarmUploadMethod>(values[3], out var method) && Enum.IsDefined(typeof(AlarmUploadMethod), method))
                UploadMethod = method;
        }
    }
}
