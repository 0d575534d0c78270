/*
 * Defines the system-level settings page as seven section objects, plus the localization lookup
 * that both this page and the SMS page use. LT resolves a tooltip key through LocalizationService
 * and remembers the first fallback seen for each key. This lets ApplyLocalization be run again
 * after a language change. The constructor creates every section and then calls ApplyLocalization,
 * which overwrites their English initializer text. GetQueryableConfigs lists the six sections that
 * support querying and parsing, leaving out DeviceReboot. The mileage section shows the pattern
 * those sections follow: a query command, a reply parser and a set command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using LanmeLia.Localization;

namespace LanmeLia.Models
{
    /// <summary>
    /// 系统设置结构体
    /// 包含装置重启、休眠控制、里程功能、虚拟ACC控制等系统级功能配置
    /// </summary>
    public class SystemViewSettings : BaseConfig
    {
        /// <summary>
        /// Backing fields for the seven sections. They are written only through the property
        /// setters, which raise PropertyChanged.
        /// </summary>
        private DeviceRebootConfig _deviceReboot;
        private MileageConfig _mileage;
        private VirtualAccConfig _virtualAcc;
        private TimeZoneConfig _timeZone;
        private StaticPointConfig _staticPoint;
        private LowPowerConfig _lowPower;
        private RelayConfig _relay;

        // Localization helper
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> EnglishDefaults = new();

        /// <summary>
        /// Public and static, so it also serves SMSSettingsViewSettings. Keys must therefore be
        /// unique across both pages, because one key holds one English default for the whole
        /// process. EnglishDefaults is a concurrent dictionary, so the first caller to register a
        /// key fixes its default for every later instance.
        /// </summary>
        public static string LT(string key, string fallback)
        {
            // The first fallback for a key is the English default from the constructor's pass; a
            // later pass falls back to it, not to the previous language's text. A lookup that only
            // echoes the key counts as no translation.
            fallback = EnglishDefaults.GetOrAdd(key, fallback);
            var text = LocalizationService.Instance.GetString(key);
            // The comparison ignores case. A translation that differs from the key only in letter
            // case is also treated as missing.
            return string.Equals(text, key, StringComparison.OrdinalIgnoreCase) ? fallback : text;
        }

        /// <summary>
        /// 装置重启配置
        /// </summary>
        public DeviceRebootConfig DeviceReboot
        {
            get => _deviceReboot;
            set
            {
                _deviceReboot = value;
                OnPropertyChanged(nameof(DeviceReboot));
            }
        }

        /// <summary>
        /// 里程功能配置
        /// </summary>
        public MileageConfig Mileage
        {
            get => _mileage;
            set
            {
                _mileage = value;
                OnPropertyChanged(nameof(Mileage));
            }
        }

        /// <summary>
        /// 虚拟ACC控制配置
        /// </summary>
        public VirtualAccConfig VirtualAcc
        {
            get => _virtualAcc;
            set
            {
                _virtualAcc = value;
                OnPropertyChanged(nameof(VirtualAcc));
            }
        }

        /// <summary>
        /// 时区控制配置
        /// </summary>
        public TimeZoneConfig TimeZone
        {
            get => _timeZone;
            set
            {
                _timeZone = value;
                OnPropertyChanged(nameof(TimeZone));
            }
        }

        /// <summary>
        /// 静点控制配置
        /// </summary>
        public StaticPointConfig StaticPoint
        {
            get => _staticPoint;
            set
            {
                _staticPoint = value;
                OnPropertyChanged(nameof(StaticPoint));
            }
        }

        /// <summary>
        /// 低功耗控制配置
        /// </summary>
        public LowPowerConfig LowPower
        {
            get => _lowPower;
            set
            {
                _lowPower = value;
                OnPropertyChanged(nameof(LowPower));
            }
        }

        /// <summary>
        /// 继电器控制配置
        /// </summary>
        public RelayConfig Relay
        {
            get => _relay;
            set
            {
                _relay = value;
                OnPropertyChanged(nameof(Relay));
            }
        }

        /// <summary>
        /// The sections are created before ApplyLocalization, because it reads and writes their
        /// tooltip properties. DeviceReboot is created but has no tooltips.
        /// </summary>
        public SystemViewSettings()
        {
            DeviceReboot = new DeviceRebootConfig();
            Mileage = new MileageConfig();
            VirtualAcc = new VirtualAccConfig();
            TimeZone = new TimeZoneConfig();
            StaticPoint = new StaticPointConfig();
            LowPower = new LowPowerConfig();
            Relay = new RelayConfig();
            ApplyLocalization();
        }

        /// <summary>
        /// Passes each tooltip's current text as the fallback. The constructor's pass therefore
        /// records the English initializers, and later passes after a language change fall back to
        /// that English text, not to the previous language's translation.
        /// </summary>
        public void ApplyLocalization()
        {
            // Mileage
            Mileage.MileageControlTooltip = LT("tooltip.system.mileage.control", Mileage.MileageControlTooltip);
            Mileage.MileageFunctionSwitchTooltip = LT("tooltip.system.mileage.switch", Mileage.MileageFunctionSwitchTooltip);

            // Virtual ACC
            VirtualAcc.VirtualAccControlTooltip = LT("tooltip.system.virtual_acc.control", VirtualAcc.VirtualAccControlTooltip);
            VirtualAcc.VirtualAccSwitchTooltip = LT("tooltip.system.virtual_acc.switch", VirtualAcc.VirtualAccSwitchTooltip);
            VirtualAcc.Din1Tooltip = LT("tooltip.system.virtual_acc.din1", VirtualAcc.Din1Tooltip);
            VirtualAcc.AccelerometerTooltip = LT("tooltip.system.virtual_acc.accelerometer", VirtualAcc.AccelerometerTooltip);
            VirtualAcc.PowerVoltageTooltip = LT("tooltip.system.virtual_acc.power_voltage", VirtualAcc.PowerVoltageTooltip);
            VirtualAcc.VibrationsTooltip = LT("tooltip.system.virtual_acc.vibrations", VirtualAcc.VibrationsTooltip);
            VirtualAcc.DetectionRangeTooltip = LT("tooltip.system.virtual_acc.detection_range", VirtualAcc.DetectionRangeTooltip);
            VirtualAcc.HighVoltageTooltip = LT("tooltip.system.virtual_acc.high_voltage", VirtualAcc.HighVoltageTooltip);
            VirtualAcc.LowVoltageTooltip = LT("tooltip.system.virtual_acc.low_voltage", VirtualAcc.LowVoltageTooltip);

            // Time Zone
            TimeZone.TimeZoneControlTooltip = LT("tooltip.system.timezone.control", TimeZone.TimeZoneControlTooltip);
            TimeZone.TimeZoneAdaptationTooltip = LT("tooltip.system.timezone.adaptation", TimeZone.TimeZoneAdaptationTooltip);
            TimeZone.ManualTimeZoneSettingTooltip = LT("tooltip.system.timezone.manual", TimeZone.ManualTimeZoneSettingTooltip);
            TimeZone.TimeZoneEastWestTooltip = LT("tooltip.system.timezone.east_west", TimeZone.TimeZoneEastWestTooltip);
            TimeZone.TimeZoneHourOffsetTooltip = LT("tooltip.system.timezone.hour_offset", TimeZone.TimeZoneHourOffsetTooltip);
            TimeZone.TimeZoneHalfHourOffsetTooltip = LT("tooltip.system.timezone.half_hour_offset", TimeZone.TimeZoneHalfHourOffsetTooltip);

            // Static Point
            StaticPoint.StaticPointControlTooltip = LT("tooltip.system.static_point.control", StaticPoint.StaticPointControlTooltip);
            StaticPoint.StaticPointGPSTooltip = LT("tooltip.system.static_point.gps", StaticPoint.StaticPointGPSTooltip);

            // Low Power
            LowPower.LowPowerControlTooltip = LT("tooltip.system.low_power.control", LowPower.LowPowerControlTooltip);
            LowPower.LowPowerModeSwitchTooltip = LT("tooltip.system.low_power.switch", LowPower.LowPowerModeSwitchTooltip);
            LowPower.WakeUpIntervalTooltip = LT("tooltip.system.low_power.wake_up_interval", LowPower.WakeUpIntervalTooltip);

            // Relay
            Relay.RelayControlTooltip = LT("tooltip.system.relay.control", Relay.RelayControlTooltip);
            Relay.RelayStateTooltip = LT("tooltip.system.relay.state", Relay.RelayStateTooltip);
        }

        /// <summary>
        /// A lazy iterator over a fixed list: it reads each property only when enumeration reaches
        /// it. A section replaced before enumeration is picked up, and one set to null would be
        /// yielded as null. The order is always Mileage, VirtualAcc, TimeZone, StaticPoint,
        /// LowPower, Relay.
        /// </summary>
        public IEnumerable<IQueryableConfig> GetQueryableConfigs()
        {
            yield return Mileage;
            yield return VirtualAcc;
            yield return TimeZone;
            yield return StaticPoint;
            yield return LowPower;
            yield return Relay;
        }
    }
    /// <summary>
    /// 装置重启配置
    /// 对应命令：RESET#
    /// 远程重启跟踪器，用于系统维护和故障排除
    /// </summary>
    public class DeviceRebootConfig : BaseConfig
    {
        /// <summary>
        /// 生成装置重启命令
        /// </summary>
        /// <returns>RESET#命令</returns>
        public string GenerateRebootCommand()
        {
            // A fixed command that uses no state. The class has no query or parser, so it is left
            // out of GetQueryableConfigs.
            return "RESET#";
        }
    }

    #region 里程功能配置
    /// <summary>
    /// 里程功能配置
    /// 对应命令：MILEAGE,[0/1]#
    /// 控制跟踪器的里程统计功能
    /// </summary>
    public class MileageConfig : BaseConfig, IQueryableConfig
    {
        /// <summary>
        /// Backing field for the mileage switch. It starts false and is changed by the setter or by
        /// ParseResponse.
        /// </summary>
        private bool _isEnabled;

        #region Tooltip Properties
        public string MileageControlTooltip { get; set; } = "Configure mileage tracking functionality to monitor distance traveled by the device";
        public string MileageFunctionSwitchTooltip { get; set; } = "Enable or disable mileage tracking functionality";
        #endregion

        /// <summary>
        /// 是否启用里程功能
        /// true: 启用里程统计功能
        /// false: 关闭里程统计功能
        /// </summary>
        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                _isEnabled = value;
                OnPropertyChanged(nameof(IsEnabled));
            }
        }

        public MileageConfig()
        {
            IsEnabled = false; // 默认关闭
        }

        /// <summary>
        /// 获取里程设置的查询命令
        /// </summary>
        /// <returns>查询命令</returns>
        public string GetQueryCommand()
        {
            // The query whose reply ParseResponse expects to contain "MILEAGE:".
            return "MILEAGE#";
        }

        /// <summary>
        /// 从设备响应中解析里程配置
        /// </summary>
        /// <param name="deviceResponse">设备响应字符串</param>
        public void ParseResponse(string deviceResponse)
        {
            // Both the marker check and the later split are ordinal and case-sensitive, so a
            // lower-case "mileage:" reply is ignored. Any reply without the marker leaves
            // IsEnabled unchanged.
            if (string.IsNullOrEmpty(deviceResponse) || !deviceResponse.Contains("MILEAGE:"))
                return;

            try
            {
                // 假设格式为 "MILEAGE:ON,10,0000#"
                var status = deviceResponse.Split(new[] { "MILEAGE:" }, StringSplitOptions.None)[1].TrimEnd(';', '\r', '\n', '#').Split(',')[0];

                // Anything other than "ON", in any case, turns the feature off; a closing "#" is
                // trimmed, so "ON#" reads as on.
                IsEnabled = status.Equals("ON", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                // 解析失败时忽略，不中断程序执行
            }
        }

        /// <summary>
        /// 生成里程设置命令
        /// </summary>
        /// <returns>里程命令</returns>
        public string GenerateMileageCommand()
        {
            // The off command carries no extra field. The on command always sends 0 as its third
            // field, whatever the device reported.
            if (!IsEnabled)
            {
                return "MILEAGE,OFF#";
            }
            return "MILEAGE,ON,0#";
        }
    }
    #endregion
}
