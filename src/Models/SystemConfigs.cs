/*
 * Device system settings, one class per setting, each built on BaseConfig's change notification
 * and reply helpers. Most classes work in both directions. A Generate method turns the bound
 * properties into a command ending in '#', while GetQueryCommand and ParseResponse read the
 * device's reply back into the same properties. Every ParseResponse appends ';' to the reply,
 * pulls the values that follow the class's key with ExtractResponseValues, and returns without
 * change when that key is absent. Numbers in replies are passed to TryParseUInt or TryParseDouble
 * together with the range given for them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LanmeLia.Models
{
    /// <summary>
    /// 虚拟ACC控制配置
    /// Command: VIRTUALACC,ON,din1,accelerometer,power voltage,vibrations,detection range,high voltage,low voltage# or VIRTUALACC,OFF#
    /// Query: VIRTUALACC#, reply VIRTUALACC:ON,1,1,0,3,60,13.5,12.8
    /// </summary>
    public class VirtualAccConfig : BaseConfig, IQueryableConfig
    {
        private bool _isEnabled;
        private bool _din1;
        private bool _accelerometer;
        private bool _powerVoltage;
        private uint _vibrations;
        private uint _detectionRange;
        private double _highVoltage;
        private double _lowVoltage;

        /// <summary>
        /// Tooltip texts are plain auto-properties, so changing one raises no PropertyChanged,
        /// unlike the settings below.
        /// </summary>
        public string VirtualAccControlTooltip { get; set; } = "Configure virtual ACC, which derives the ignition state from inputs other than the ACC wire";
        public string VirtualAccSwitchTooltip { get; set; } = "Enable or disable virtual ACC";
        public string Din1Tooltip { get; set; } = "Use digital input 1 (DIN1) as an ignition source";
        public string AccelerometerTooltip { get; set; } = "Use the accelerometer (vibrations) as an ignition source";
        public string PowerVoltageTooltip { get; set; } = "Use the external power voltage as an ignition source";
        public string VibrationsTooltip { get; set; } = "Set how many vibrations within the detection range turn ACC on (range: 1-20)";
        public string DetectionRangeTooltip { get; set; } = "Set the time window (in seconds) in which vibrations are counted (range: 10-300s)";
        public string HighVoltageTooltip { get; set; } = "Set the voltage (V) above which ACC counts as on (range: 9.0-36.0V)";
        public string LowVoltageTooltip { get; set; } = "Set the voltage (V) below which ACC counts as off (range: 9.0-36.0V)";

        public bool IsEnabled { get => _isEnabled; set { _isEnabled = value; OnPropertyChanged(); } }
        public bool Din1 { get => _din1; set { _din1 = value; OnPropertyChanged(); } }
        public bool Accelerometer { get => _accelerometer; set { _accelerometer = value; OnPropertyChanged(); } }
        public bool PowerVoltage { get => _powerVoltage; set { _powerVoltage = value; OnPropertyChanged(); } }
        public uint Vibrations { get => _vibrations; set { _vibrations = value; OnPropertyChanged(); } }
        public uint DetectionRange { get => _detectionRange; set { _detectionRange = value; OnPropertyChanged(); } }
        public double HighVoltage { get => _highVoltage; set { _highVoltage = value; OnPropertyChanged(); } }
        public double LowVoltage { get => _lowVoltage; set { _lowVoltage = value; OnPropertyChanged(); } }

        /// <summary>
        /// Defaults go through the setters, but no handler can be subscribed yet, so the events
        /// reach no one.
        /// </summary>
        public VirtualAccConfig()
        {
            IsEnabled = false;
            Din1 = true;
            Accelerometer = true;
            PowerVoltage = false;
            Vibrations = 3;
            DetectionRange = 60;
            HighVoltage = 13.5;
            LowVoltage = 12.8;
        }

        public string GetQueryCommand() => "VIRTUALACC#";

        /// <summary>
        /// With the constructor defaults and IsEnabled set true, this gives
        /// VIRTUALACC,ON,1,1,0,3,60,13.5,12.8#, matching the sample reply above.
        /// </summary>
        public string GenerateVirtualAccCommand()
        {
            // When off, none of the sources or thresholds are sent.
            if (!IsEnabled)
            {
                return "VIRTUALACC,OFF#";
            }

            // Voltages go out with one decimal and a '.', whatever the system locale.
            return string.Format(CultureInfo.InvariantCulture, "VIRTUALACC,ON,{0},{1},{2},{3},{4},{5:F1},{6:F1}#",
                Din1 ? 1 : 0, Accelerometer ? 1 : 0, PowerVoltage ? 1 : 0, Vibrations, DetectionRange, HighVoltage, LowVoltage);
        }

        /// <summary>
        /// An OFF reply keeps the sources and thresholds as they are.
        /// </summary>
        public void ParseResponse(string deviceResponse)
        {
            // Eight values are asked for: the ON/OFF word, three source flags, vibrations,
            // detection range and the two voltages.
            string[] values = ExtractResponseValues(deviceResponse + ";", "VIRTUALACC", 8);
            if (values.Length == 0 || string.IsNullOrEmpty(values[0]))
            {
                return;
            }

            IsEnabled = string.Equals(values[0], "ON", StringComparison.OrdinalIgnoreCase);
            // A reply such as VIRTUALACC:OFF stops here with only IsEnabled changed. An ON reply
            // whose eighth value is empty stops here too, so the fields below are only taken from
            // a reply that reaches the low voltage.
            if (!IsEnabled || string.IsNullOrEmpty(values[7]))
            {
                return;
            }

            // A flag is set only by the exact text "1"; "0", an empty value or any other text
            // clears it.
            Din1 = values[1] == "1";
            Accelerometer = values[2] == "1";
            PowerVoltage = values[3] == "1";
            // The return value is not looked at: Vibrations takes whatever TryParseUInt leaves in
            // its out argument, with 1 and 20 handed over as bounds. The same pattern holds for
            // the three values below.
            TryParseUInt(values[4], out uint vibrations, 1, 20);
            Vibrations = vibrations;
            TryParseUInt(values[5], out uint detectionRange, 10, 300);
            DetectionRange = detectionRange;
            TryParseDouble(values[6], out double highVoltage, 9.0, 36.0);
            HighVoltage = highVoltage;
            TryParseDouble(values[7], out double lowVoltage, 9.0, 36.0);
            LowVoltage = lowVoltage;
        }
    }

    /// <summary>
    /// 时区控制配置
    /// Commands: GMTAUTO,0/1# (take the time zone from the network) and GMT,E/W,hours,minutes# (e.g. GMT,E,8,0#)
    /// Queries: GMTAUTO#, reply GMTAUTO:1; GMT#, reply GMT:E,8,0
    /// </summary>
    public class TimeZoneConfig : BaseConfig, AppRootSettings.IMultiCommandConfig, IQueryableConfig
    {
        private AdaptiveSwitchState _timeZoneAdaptation;
        private TimeZoneEastWest _timeZoneEastWest;
        private uint _timeZoneHourOffset;
        private uint _timeZoneHalfHourOffset;

        public string TimeZoneControlTooltip { get; set; } = "Configure the device time zone, taken from the network or set by hand";
        public string TimeZoneAdaptationTooltip { get; set; } = "Enable to take the time zone from the network automatically";
        public string ManualTimeZoneSettingTooltip { get; set; } = "Set the time zone by hand as an offset from UTC";
        public string TimeZoneEastWestTooltip { get; set; } = "Select whether the time zone lies east (E) or west (W) of UTC";
        public string TimeZoneHourOffsetTooltip { get; set; } = "Set the whole hours of the UTC offset (range: 0-12)";
        public string TimeZoneHalfHourOffsetTooltip { get; set; } = "Set the extra minutes of the UTC offset (0 or 30)";

        public AdaptiveSwitchState TimeZoneAdaptation { get => _timeZoneAdaptation; set { _timeZoneAdaptation = value; OnPropertyChanged(); } }
        public TimeZoneEastWest TimeZoneEastWest { get => _timeZoneEastWest; set { _timeZoneEastWest = value; OnPropertyChanged(); } }
        public uint TimeZoneHourOffset { get => _timeZoneHourOffset; set { _timeZoneHourOffset = value; OnPropertyChanged(); } }
        public uint TimeZoneHalfHourOffset { get => _timeZoneHalfHourOffset; set { _timeZoneHalfHourOffset = value; OnPropertyChanged(); } }

        public TimeZoneConfig()
        {
            TimeZoneAdaptation = AdaptiveSwitchState.On;
            TimeZoneEastWest = TimeZoneEastWest.East;
            TimeZoneHourOffset = 0;
            TimeZoneHalfHourOffset = 0;
        }

        public string GetQueryCommand() => "GMT#";

        /// <summary>
        /// Both queries are answered by the same ParseResponse, which tells the replies apart.
        /// </summary>
        public IEnumerable<string> GetAllQueryCommands()
        {
            yield return "GMTAUTO#";
            yield return GetQueryCommand();
        }

        /// <summary>
        /// The switch goes out as the enum's underlying number. ParseResponse treats only "1" as
        /// On, so a round trip keeps the setting only if On's number is 1.
        /// </summary>
        public string GenerateAdaptiveCommand() => $"GMTAUTO,{(int)TimeZoneAdaptation}#";

        /// <summary>
        /// The (char) cast writes the direction as the character whose code is the enum's
        /// underlying value, followed by whole hours and extra minutes. If East has the value 'E',
        /// then 8 hours and 30 minutes give GMT,E,8,30#.
        /// </summary>
        public string GenerateManualTimeZoneCommand() =>
            $"GMT,{(char)TimeZoneEastWest},{TimeZoneHourOffset},{TimeZoneHalfHourOffset}#";

        /// <summary>
        /// Tells the two replies apart by their key; "GMT" does not match inside "GMTAUTO:".
        /// </summary>
        public void ParseResponse(string deviceResponse)
        {
            // A GMTAUTO reply returns here, so the manual offset fields keep their values.
            string[] adaptive = ExtractResponseValues(deviceResponse + ";", "GMTAUTO", 1);
            if (adaptive.Length > 0)
            {
                TimeZoneAdaptation = adaptive[0] == "1" ? AdaptiveSwitchState.On : AdaptiveSwitchState.Off;
                return;
            }

            string[] values = ExtractResponseValues(deviceResponse + ";", "GMT", 3);
            if (values.Length == 0 || string.IsNullOrEmpty(values[0]))
            {
                return;
            }

            // Only W, in any case, selects West; E or any other text sets East.
            TimeZoneEastWest = string.Equals(values[0], "W", StringComparison.OrdinalIgnoreCase) ? TimeZoneEastWest.West : TimeZoneEastWest.East;
            // As in VirtualAccConfig, the out values are stored whatever TryParseUInt returns.
            // Hours get the bounds 0 and 12, minutes 0 and 30.
            TryParseUInt(values[1], out uint hours, 0, 12);
            TimeZoneHourOffset = hours;
            TryParseUInt(values[2], out uint minutes, 0, 30);
            TimeZoneHalfHourOffset = minutes;
        }
    }

    /// <summary>
    /// 静点控制配置
    /// Command: STATICPOINT,ON# or STATICPOINT,OFF# (hold the last GPS point while the vehicle stands still)
    /// Query: STATICPOINT#, reply STATICPOINT:ON
    /// </summary>
    public class StaticPointConfig : BaseConfig, IQueryableConfig
    {
        private bool _isEnabled;

        public string StaticPointControlTooltip { get; set; } = "Configure static point handling, which keeps GPS points from drifting while the vehicle stands still";
        public string StaticPointGPSTooltip { get; set; } = "Enable or disable static point GPS filtering";

        public bool IsEnabled { get => _isEnabled; set { _isEnabled = value; OnPropertyChanged(); } }

        public StaticPointConfig()
        {
            IsEnabled = false;
        }

        public string GetQueryCommand() => "STATICPOINT#";

        public string GenerateStaticPointCommand() => IsEnabled ? "STATICPOINT,ON#" : "STATICPOINT,OFF#";

        public void ParseResponse(string deviceResponse)
        {
            string[] values = ExtractResponseValues(deviceResponse + ";", "STATICPOINT", 1);
            if (values.Length == 0 || string.IsNullOrEmpty(values[0]))
            {
                return;
            }

            // Only ON, in any case, enables; OFF or any other text disables.
            IsEnabled = string.Equals(values[0], "ON", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// 低功耗控制配置
    /// Command: SLEEPMODE,0/1,minutes#, the same as LocationModeConfig.GenerateLowPowerCommand
    /// Query: SLEEPMODE#, reply $sw:1,fmt:sst,time:300min*hh;
    /// </summary>
    public class LowPowerConfig : BaseConfig, IQueryableConfig
    {
        private bool _isEnabled;
        private uint _wakeUpIntervalMin;

        public string LowPowerControlTooltip { get; set; } = "Configure low power mode to reduce device power consumption";
        public string LowPowerModeSwitchTooltip { get; set; } = "Enable or disable low power mode";
        public string WakeUpIntervalTooltip { get; set; } = "Set the interval between wake-ups in low power mode (range: 30-720 minutes)";

        public bool IsEnabled { get => _isEnabled; set { _isEnabled = value; OnPropertyChanged(); } }
        public uint WakeUpIntervalMin { get => _wakeUpIntervalMin; set { _wakeUpIntervalMin = value; OnPropertyChanged(); } }

        public LowPowerConfig()
        {
            IsEnabled = false;
            WakeUpIntervalMin = 60;
        }

        public string GetQueryCommand() => "SLEEPMODE#";

        /// <summary>
        /// With the defaults this gives SLEEPMODE,0,60#. The interval is sent whether or not low
        /// power is enabled.
        /// </summary>
        public string GenerateLowPowerCommand() => $"SLEEPMODE,{(IsEnabled ? 1 : 0)},{WakeUpIntervalMin}#";

        public void ParseResponse(string deviceResponse)
        {
            // The reply is made of key:value pairs rather than starting with SLEEPMODE, so the
            // time key is what marks a recognised reply; without it nothing changes.
            string[] time = ExtractResponseValues(deviceResponse + ";", "time", 1);
            if (time.Length == 0)
            {
                return;
            }

            // FirstOrDefault gives null when no sw value is found, so such a reply leaves low
            // power disabled.
            IsEnabled = ExtractResponseValues(deviceResponse + ";", "sw", 1).FirstOrDefault() == "1";
            // "300min*hh" gives 300.
            TryParseUInt(time[0].Split("min")[0], out uint interval, 30, 720);
            WakeUpIntervalMin = interval;
        }
    }

    /// <summary>
    /// 继电器控制配置
    /// The relay is switched with RELAY,0# (power on, fuel restored) and RELAY,1# (power off, fuel cut).
    /// Query: RELAY#, reply RELAY:0 or RELAY:1
    /// </summary>
    public class RelayConfig : BaseConfig, IQueryableConfig
    {
        private RelayState _relayState;

        public string RelayControlTooltip { get; set; } = "Show and control the relay that cuts or restores the fuel supply";
        public string RelayStateTooltip { get; set; } = "Relay state: power on / fuel restored, or power off / fuel cut";

        public RelayState RelayState { get => _relayState; set { _relayState = value; OnPropertyChanged(); } }

        public RelayConfig()
        {
            RelayState = RelayState.PowerOn_FuelRestore;
        }

        public string GetQueryCommand() => "RELAY#";

        public void ParseResponse(string deviceResponse)
        {
            string[] values = ExtractResponseValues(deviceResponse + ";", "RELAY", 1);
            if (values.Length == 0 || string.IsNullOrEmpty(values[0]))
            {
                return;
            }

            // Only "1" means fuel cut; "0" or any other non-empty value sets power on.
            RelayState = values[0] == "1" ? RelayState.PowerOff_FuelCut : RelayState.PowerOn_FuelRestore;
        }
    }
}
