using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Data;

namespace LanmeLia.Models
{
    #region Data Acquisition View Settings

    /// <summary>
    /// Settings container for the data acquisition view
    /// </summary>
    public class DataAcquisitionViewSettings
    {
        /// <summary>
        /// Look up a localized text, keeping the fallback when no translation exists
        /// </summary>
        private static string LT(string key, string fallback) => SystemViewSettings.LT(key, fallback);

        public GpsFrequencyConfig GpsFrequency { get; set; } = new GpsFrequencyConfig();
        public CornerTransmissionConfig CornerTransmission { get; set; } = new CornerTransmissionConfig();
        public HeartbeatConfig Heartbeat { get; set; } = new HeartbeatConfig();
        public LocationModeConfig LocationMode { get; set; } = new LocationModeConfig();
        public VibrationGpsConfig VibrationGps { get; set; } = new VibrationGpsConfig();
        public StaticPointConfig StaticPoint { get; set; } = new StaticPointConfig();

        /// <summary>
        /// Tooltips are localized once here; call ApplyLocalization again after the language
        /// changes.
        /// </summary>
        public DataAcquisitionViewSettings()
        {
            ApplyLocalization();
        }

        /// <summary>
        /// Replace the tooltip texts with their localized versions
        /// </summary>
        public void ApplyLocalization()
        {
            // Each fallback is the current tooltip text; LT keeps the English default the first
            // pass gave, so a later pass falls back to English, not to the translated text.
            var gps = GpsFrequency;
            gps.GpsFrequencyControlTooltip = LT("tooltip.data.gps_frequency.control", gps.GpsFrequencyControlTooltip);
            gps.GpsFrequencyIntervalsTooltip = LT("tooltip.data.gps_frequency.intervals", gps.GpsFrequencyIntervalsTooltip);
            gps.AccOnIntervalTooltip = LT("tooltip.data.gps_frequency.acc_on", gps.AccOnIntervalTooltip);
            gps.AccOffIntervalTooltip = LT("tooltip.data.gps_frequency.acc_off", gps.AccOffIntervalTooltip);

            var corner = CornerTransmission;
            corner.CornerTransmissionControlTooltip = LT("tooltip.data.corner.control", corner.CornerTransmissionControlTooltip);
            corner.CornerTransmissionSwitchTooltip = LT("tooltip.data.corner.switch", corner.CornerTransmissionSwitchTooltip);
            corner.CornerAngleThresholdTooltip = LT("tooltip.data.corner.angle", corner.CornerAngleThresholdTooltip);
            corner.CornerDetectionTimeTooltip = LT("tooltip.data.corner.detection_time", corner.CornerDetectionTimeTooltip);

            var heartbeat = Heartbeat;
            heartbeat.HeartbeatControlTooltip = LT("tooltip.data.heartbeat.control", heartbeat.HeartbeatControlTooltip);
            heartbeat.HeartbeatIntervalsTooltip = LT("tooltip.data.heartbeat.intervals", heartbeat.HeartbeatIntervalsTooltip);
            heartbeat.HeartbeatAccOnIntervalTooltip = LT("tooltip.data.heartbeat.acc_on", heartbeat.HeartbeatAccOnIntervalTooltip);
            heartbeat.HeartbeatAccOffIntervalTooltip = LT("tooltip.data.heartbeat.acc_off", heartbeat.HeartbeatAccOffIntervalTooltip);

            var location = LocationMode;
            location.LocationModeControlTooltip = LT("tooltip.data.location_mode.control", location.LocationModeControlTooltip);
            location.GnssSourceTooltip = LT("tooltip.data.location_mode.gnss", location.GnssSourceTooltip);
            location.StaticNavigationControlTooltip = LT("tooltip.data.location_mode.static_nav.control", location.StaticNavigationControlTooltip);
            location.StaticNavigationSwitchTooltip = LT("tooltip.data.location_mode.static_nav.switch", location.StaticNavigationSwitchTooltip);
            location.StaticNavigationSourceTooltip = LT("tooltip.data.location_mode.static_nav.source", location.StaticNavigationSourceTooltip);
            location.LowPowerControlTooltip = LT("tooltip.data.location_mode.low_power.control", location.LowPowerControlTooltip);
            location.LowPowerSwitchTooltip = LT("tooltip.data.location_mode.low_power.switch", location.LowPowerSwitchTooltip);
            location.LowPowerWakeupIntervalTooltip = LT("tooltip.data.location_mode.low_power.wakeup", location.LowPowerWakeupIntervalTooltip);

            var vibration = VibrationGps;
            vibration.VibrationGpsControlTooltip = LT("tooltip.data.vibration_gps.control", vibration.VibrationGpsControlTooltip);
            vibration.VibrationWakeupTimeTooltip = LT("tooltip.data.vibration_gps.wakeup", vibration.VibrationWakeupTimeTooltip);
            vibration.VibrationSensitivityControlTooltip = LT("tooltip.data.vibration_gps.sensitivity", vibration.VibrationSensitivityControlTooltip);
            vibration.VibrationDetectionTimeTooltip = LT("tooltip.data.vibration_gps.detection_time", vibration.VibrationDetectionTimeTooltip);
            vibration.GpsTriggerThresholdTooltip = LT("tooltip.data.vibration_gps.gps_threshold", vibration.GpsTriggerThresholdTooltip);
            vibration.AlarmTriggerThresholdTooltip = LT("tooltip.data.vibration_gps.alarm_threshold", vibration.AlarmTriggerThresholdTooltip);
            vibration.VibrationDetectionIntervalTooltip = LT("tooltip.data.vibration_gps.detection_interval", vibration.VibrationDetectionIntervalTooltip);
        }

        /// <summary>
        /// All configurations of this view that can be queried from the device
        /// </summary>
        public IEnumerable<IQueryableConfig> GetQueryableConfigs()
        {
            // Yields in a fixed order. A caller that queries the device in this order sends the
            // commands in this sequence.
            yield return GpsFrequency;
            yield return CornerTransmission;
            yield return Heartbeat;
            yield return LocationMode;
            yield return VibrationGps;
            yield return StaticPoint;
        }
    }

    #endregion

    #region GPS Frequency Configuration

    /// <summary>
    /// GPS frequency configuration for positioning intervals
    /// </summary>
    public class GpsFrequencyConfig : BaseConfig, IQueryableConfig
    {
        public string GpsFrequencyControlTooltip { get; set; } = "Configure GPS positioning frequency settings for device location updates";
        public string GpsFrequencyIntervalsTooltip { get; set; } = "Set the interval for GPS data uploads when ACC is ON and OFF";
        public string AccOnIntervalTooltip { get; set; } = "Set the interval (in seconds) for GPS data uploads when ACC is ON (range: 5-18000s)";
        public string AccOffIntervalTooltip { get; set; } = "Set the interval (in seconds) for GPS data uploads when ACC is OFF (range: 5-18000s)";

        #region 属性定义

        private uint _accOnIntervalSec;
        /// <summary>
        /// Interval in seconds when ACC is ON (range: 5-18000s, default: 10s)
        /// </summary>
        public uint AccOnIntervalSec
        {
            get => _accOnIntervalSec;
            set { _accOnIntervalSec = value; OnPropertyChanged(); }
        }

        private uint _accOffIntervalSec;
        /// <summary>
        /// Interval in seconds when ACC is OFF (range: 5-18000s, default: 10s)
        /// </summary>
        public uint AccOffIntervalSec
        {
            get => _accOffIntervalSec;
            set { _accOffIntervalSec = value; OnPropertyChanged(); }
        }

        #endregion

        #region IQueryableConfig Implementation

        public GpsFrequencyConfig()
        {
            // These defaults stay in place until a TIMER reply is parsed.
            AccOnIntervalSec = 10;
            AccOffIntervalSec = 10;
        }

        /// <summary>
        /// Get query command for current GPS frequency settings
        /// </summary>
        /// <returns>Query command string (e.g., "TIMER#")</returns>
        public string GetQueryCommand() => "TIMER#";

        /// <summary>
        /// Generate configuration command for current GPS frequency settings
        /// </summary>
        public string GenerateCommand() => $"TIMER,{AccOnIntervalSec},{AccOffIntervalSec}#";

        /// <summary>
        /// Parse device response and update GPS frequency configuration
        /// </summary>
        public void ParseResponse(string deviceResponse)
        {
            // The ";" is appended to mark the end of the reply for the extractor; some replies may
            // come without one.
            var values = ExtractResponseValues(deviceResponse + ";", "TIMER", 2);
            if (values.Length >= 2)
            {
                // The return value is ignored. Whatever TryParseUInt writes to the out value is
                // assigned as is, including on a failed or out-of-range parse. Valid range is
                // 5-18000 s.
                TryParseUInt(values[0], out uint accOnInterval, 5, 18000);
                AccOnIntervalSec = accOnInterval;

                // Parsed and assigned the same way as the ACC-on value.
                TryParseUInt(values[1], out uint accOffInterval, 5, 18000);
                AccOffIntervalSec = accOffInterval;
            }
        }

        #endregion
    }

    #endregion

    #region Corner Transmission Configuration

    /// <summary>
    /// Corner supplementary transmission configuration for enhanced tracking on turns
    /// </summary>
    public class CornerTransmissionConfig : BaseConfig, IQueryableConfig
    {
        public string CornerTransmissionControlTooltip { get; set; } = "Configure corner supplementary transmission settings for enhanced location tracking when turning";
        public string CornerTransmissionSwitchTooltip { get; set; } = "Enable or disable corner supplementary transmission functionality";
        public string CornerAngleThresholdTooltip { get; set; } = "Set the angle threshold (in degrees) that triggers corner supplementary transmission (range: 10-180°)";
        public string CornerDetectionTimeTooltip { get; set; } = "Set the detection time (in seconds) for corner supplementary transmission (range: 1-30s)";

        #region 属性定义

        private bool _isEnabled;
        /// <summary>
        /// Enable or disable corner supplementary transmission functionality
        /// </summary>
        public bool IsEnabled
        {
            get => _isEnabled;
            set { _isEnabled = value; OnPropertyChanged(); }
        }

        private uint _angleThreshold;
        /// <summary>
        /// Angle threshold in degrees that triggers corner supplementary transmission (range: 10-180°)
        /// </summary>
        public uint AngleThreshold
        {
            get => _angleThreshold;
            set { _angleThreshold = value; OnPropertyChanged(); }
        }

        private uint _detectionTimeSec;
        /// <summary>
        /// Detection time in seconds for corner supplementary transmission (range: 1-30s)
        /// </summary>
        public uint DetectionTimeSec
        {
            get => _detectionTimeSec;
            set { _detectionTimeSec = value; OnPropertyChanged(); }
        }

        #endregion

        #region IQueryableConfig Implementation

        public CornerTransmissionConfig()
        {
            IsEnabled = true;
            AngleThreshold = 15;
            DetectionTimeSec = 2;
        }

        /// <summary>
        /// Get query command for current corner transmission settings
        /// </summary>
        /// <returns>Query command string (e.g., "ANGLEREP#")</returns>
        public string GetQueryCommand() => "ANGLEREP#";

        /// <summary>
        /// Generate configuration command for current corner transmission settings
        /// </summary>
        public string GenerateCommand()
        {
            // Format: ANGLEREP,ON,15,2# or ANGLEREP,OFF#
            if (IsEnabled)
            {
                // Example with the defaults: "ANGLEREP,ON,15,2#".
                return $"ANGLEREP,ON,{AngleThreshold},{DetectionTimeSec}#";
            }
            else
            {
                // When turned off, no angle or time is sent, so the device keeps whatever it had
                // before.
                return "ANGLEREP,OFF#";
            }
        }

        /// <summary>
        /// Parse device response and update corner transmission configuration
        /// </summary>
        public void ParseResponse(string deviceResponse)
        {
            // A ";" is appended, as in the TIMER and HBT parsers, so a reply without one still matches.
            var values = ExtractResponseValues(deviceResponse + ";", "ANGLEREP", 4);
            // An empty or unrecognised reply leaves every field unchanged.
            if (values.Length == 0) return;

            // Any first value other than "ON" (case ignored) counts as disabled.
            IsEnabled = string.Equals(values[0], "ON", StringComparison.OrdinalIgnoreCase);

            // The angle and time are updated only when enabled and both are present. An OFF reply
            // keeps the previous angle and time.
            if (IsEnabled && values.Length >= 3)
            {
                // The return value is ignored, so the out value is assigned even when the parse
                // fails. Ranges are 10-180° and 1-30 s.
                TryParseUInt(values[1], out uint angle, 10, 180);
                AngleThreshold = angle;

                TryParseUInt(values[2], out uint detectionTime, 1, 30);
                DetectionTimeSec = detectionTime;
            }
        }

        #endregion
    }

    #endregion

    #region Heartbeat Configuration

    /// <summary>
    /// Heartbeat frequency configuration settings for device upload intervals
    /// </summary>
    public class HeartbeatConfig : BaseConfig, IQueryableConfig
    {
        public string HeartbeatControlTooltip { get; set; } = "Configure heartbeat frequency settings for periodic device status updates";
        public string HeartbeatIntervalsTooltip { get; set; } = "Set the interval for heartbeat data uploads when ACC is ON and OFF";
        public string HeartbeatAccOnIntervalTooltip { get; set; } = "Set the interval (in seconds) for heartbeat data uploads when ACC is ON (range: 10-18000s)";
        public string HeartbeatAccOffIntervalTooltip { get; set; } = "Set the interval (in seconds) for heartbeat data uploads when ACC is OFF (range: 10-18000s)";

        #region 属性定义

        private uint _accOnIntervalSec;
        /// <summary>
        /// Interval in seconds when ACC is ON (range: 10-18000s, default: 180s)
        /// </summary>
        public uint AccOnIntervalSec
        {
            get => _accOnIntervalSec;
            set { _accOnIntervalSec = value; OnPropertyChanged(); }
        }

        private uint _accOffIntervalSec;
        /// <summary>
        /// Interval in seconds when ACC is OFF (range: 10-18000s, default: 300s)
        /// </summary>
        public uint AccOffIntervalSec
        {
            get => _accOffIntervalSec;
            set { _accOffIntervalSec = value; OnPropertyChanged(); }
        }

        #endregion

        #region IQueryableConfig Implementation

        public HeartbeatConfig()
        {
            // Defaults are 180 s with ACC on and 300 s with ACC off. The ranges here (10-18000 s)
            // differ from the GPS frequency ranges (5-18000 s).
            AccOnIntervalSec = 180;
            AccOffIntervalSec = 300;
        }

        /// <summary>
        /// Get query command for current heartbeat settings
        /// </summary>
        /// <returns>Query command string (e.g., "HBT#")</returns>
        public string GetQueryCommand() => "HBT#";

        /// <summary>
        /// Generate configuration command for current heartbeat settings
        /// </summary>
        public string GenerateCommand() => $"HBT,{AccOnIntervalSec},{AccOffIntervalSec}#";

        /// <summary>
        /// Parse device response and update heartbeat configuration
        /// </summary>
        public void ParseResponse(string deviceResponse)
        {
            // Parsed the same way as the TIMER reply, but with a lower bound of 10 s.
            var values = ExtractResponseValues(deviceResponse + ";", "HBT", 2);
            if (values.Length >= 2)
            {
                TryParseUInt(values[0], out uint accOnInterval, 10, 18000);
                AccOnIntervalSec = accOnInterval;

                TryParseUInt(values[1], out uint accOffInterval, 10, 18000);
                AccOffIntervalSec = accOffInterval;
            }
        }

        #endregion
    }

    #endregion

    #region Location Mode Configuration

    /// <summary>
    /// Location mode configuration for GNSS and low power settings
    /// </summary>
    public class LocationModeConfig : BaseConfig, AppRootSettings.IMultiCommandConfig, IQueryableConfig
    {
        public string LocationModeControlTooltip { get; set; } = "Configure location mode settings including GNSS sources, static navigation, and low power mode";
        public string GnssSourceTooltip { get; set; } = "Select which GNSS sources to enable for location services";
        public string StaticNavigationControlTooltip { get; set; } = "Configure static navigation settings for location tracking when stationary";
        public string StaticNavigationSwitchTooltip { get; set; } = "Enable or disable static navigation functionality";
        public string StaticNavigationSourceTooltip { get; set; } = "Select the source for static navigation (movement or ignition)";
        public string LowPowerControlTooltip { get; set; } = "Configure low power mode settings to reduce device power consumption";
        public string LowPowerSwitchTooltip { get; set; } = "Enable or disable low power mode functionality";
        public string LowPowerWakeupIntervalTooltip { get; set; } = "Set the interval between wake-up periods when in low power mode (range: 30-720 minutes)";

        #region 属性定义

        private List<GnssSource> _enabledGnssSources;
        /// <summary>
        /// List of enabled GNSS sources (GPS, BeiDou, Glonass, Galileo)
        /// </summary>
        public List<GnssSource> EnabledGnssSources
        {
            get => _enabledGnssSources;
            set { _enabledGnssSources = value; OnPropertyChanged(); }
        }

        private bool _staticNavigationEnabled;
        /// <summary>
        /// Static navigation enable flag
        /// </summary>
        public bool StaticNavigationEnabled
        {
            get => _staticNavigationEnabled;
            set { _staticNavigationEnabled = value; OnPropertyChanged(); }
        }

        private StaticNavigationSource _staticSource;
        /// <summary>
        /// Static navigation source (Movement/Ignition)
        /// </summary>
        public StaticNavigationSource StaticSource
        {
            get => _staticSource;
            set { _staticSource = value; OnPropertyChanged(); }
        }

        private bool _lowPowerEnabled;
        /// <summary>
        /// Low power mode enable flag
        /// </summary>
        public bool LowPowerEnabled
        {
            get => _lowPowerEnabled;
            set { _lowPowerEnabled = value; OnPropertyChanged(); }
        }

        private uint _lowPowerWakeupMin;
        /// <summary>
        /// Low power wake-up interval in minutes (default 60)
        /// </summary>
        public uint LowPowerWakeupMin
        {
            get => _lowPowerWakeupMin;
            set { _lowPowerWakeupMin = value; OnPropertyChanged(); }
        }

        #endregion

        #region IQueryableConfig Implementation

        public LocationModeConfig()
        {
            // Starts with GPS alone, matching the fallback used when a reply or an untick leaves
            // no source.
            EnabledGnssSources = new List<GnssSource> { GnssSource.Gps };
            StaticNavigationEnabled = false;
            StaticSource = StaticNavigationSource.Movement;
            LowPowerEnabled = false;
            LowPowerWakeupMin = 60;
        }

        /// <summary>
        /// Get all query commands for location mode settings
        /// This returns an array of commands that need to be executed
        ///
        /// PARAM# response format:
        /// $PARAM,SIM:1,GSM:0,GPS:1,SEA:0,NAV:0,COT:0,RLYMODE:0,RLYTIM:2,RELAYSTATE:CLOSED,RELAYTYPE:DEFAULT_CLOSED,RELAYCTRL:IGN_C*hh;
        ///
        /// SLEEPMODE response format:
        /// $sw:1,fmt:sst,time:300min*hh;
        /// </summary>
        /// <returns>Collection of query command strings</returns>
        public IEnumerable<string> GetAllQueryCommands()
        {
            // The order matters to the caller, because each reply goes through ParseResponse,
            // which tells the two kinds apart by their content.
            yield return "PARAM#";      // For GNSS sources (GPS, BeiDou, Glonass, Galileo) in response
            yield return "SLEEPMODE#";  // For low power mode configuration
        }

        /// <summary>
        /// Get query command for location mode settings (single command)
        /// Prefer GetAllQueryCommands() which queries both PARAM# and SLEEPMODE#
        /// </summary>
        /// <returns>Query command string (e.g., "SLEEPMODE#")</returns>
        public string GetQueryCommand() => "SLEEPMODE#";

        /// <summary>
        /// Generate configuration command for low power mode only
        /// </summary>
        public string GenerateLowPowerCommand() =>
            $"SLEEPMODE,{(LowPowerEnabled ? 1 : 0)},{LowPowerWakeupMin}#";

        /// <summary>
        /// Parse device response and update location mode configuration
        /// Handles multiple response formats:
        /// - PARAM#: $PARAM,SIM:1,GSM:0,GPS:1,SEA:0,NAV:0,...*hh;
        /// - SLEEPMODE#: $sw:1,fmt:sst,time:300min*hh;
        /// </summary>
        public void ParseResponse(string deviceResponse)
        {
            // A null or empty reply leaves every setting unchanged.
            if (string.IsNullOrEmpty(deviceResponse)) return;

            // Detect response type and parse accordingly
            if (deviceResponse.Contains("GPS:", StringComparison.OrdinalIgnoreCase) ||
                deviceResponse.Contains("BeiDou", StringComparison.OrdinalIgnoreCase) ||
                deviceResponse.Contains("GLONASS", StringComparison.OrdinalIgnoreCase) ||
                deviceResponse.Contains("Galileo", StringComparison.OrdinalIgnoreCase))
            {
                // The GNSS check runs first. A reply that matches both tests is parsed only as
                // PARAM, and its sleep fields are ignored.
                ParseGnssFromParamResponse(deviceResponse);
            }
            else if (deviceResponse.Contains("sw:", StringComparison.OrdinalIgnoreCase) &&
                     deviceResponse.Contains("time:", StringComparison.OrdinalIgnoreCase))
            {
                ParseLowPowerResponse(deviceResponse);
            }
        }

        /// <summary>
        /// Parse GNSS sources from PARAM# response
        /// Format: GPS:FIXED, BeiDou (FIXED), GLONASS (NOFIX), Galileo (FIXED), etc.
        /// </summary>
        private void ParseGnssFromParamResponse(string deviceResponse)
        {
            // The source list is rebuilt from scratch, so a source the reply does not mention is
            // dropped.
            var enabledSources = new List<GnssSource>();

            // GPS counts when its token reads FIXED or NOFIX, or "1" in the PARAM form "GPS:1".
            if (System.Text.RegularExpressions.Regex.IsMatch(deviceResponse, @"GPS:(FIXED|NOFIX|1)", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                enabledSources.Add(GnssSource.Gps);
            // Any mention of BeiDou or BDS anywhere in the reply counts as enabled, whatever fix
            // state follows it.
            if (System.Text.RegularExpressions.Regex.IsMatch(deviceResponse, @"BeiDou|BDS", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                enabledSources.Add(GnssSource.BeiDou);
            if (System.Text.RegularExpressions.Regex.IsMatch(deviceResponse, @"GLONASS", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                enabledSources.Add(GnssSource.Glonass);
            if (System.Text.RegularExpressions.Regex.IsMatch(deviceResponse, @"Galileo", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                enabledSources.Add(GnssSource.Galileo);

            // A reply that names no known source is treated as GPS alone.
            EnabledGnssSources = enabledSources.Any() ? enabledSources : new List<GnssSource> { GnssSource.Gps };
        }

        /// <summary>
        /// Parse low power mode settings from SLEEPMODE# response
        /// Format: sw:1,fmt:sst,time:300min
        /// </summary>
        private void ParseLowPowerResponse(string deviceResponse)
        {
            // Looked up by name, so the order of fields within the reply does not matter.
            var swValues = ExtractResponseValues(deviceResponse, "sw", 1);
            // A missing "sw" field reads as disabled.
            string swStatus = swValues.FirstOrDefault() ?? "0";
            LowPowerEnabled = swStatus == "1";

            var timeValues = ExtractResponseValues(deviceResponse, "time", 1);
            // Keeps what stands before the "min" unit, so "300min*hh" becomes "300". If "time" is
            // missing, the value passed on is null.
            string timeValue = timeValues.FirstOrDefault()?.Split("min")[0].Trim();
            // The return value is ignored, so a null or out-of-range value is still assigned
            // through the out parameter. Valid range is 30-720 minutes.
            TryParseUInt(timeValue, out uint wakeupInterval, 30, 720);
            LowPowerWakeupMin = wakeupInterval;
        }

        #endregion
    }

    #endregion

    #region Vibration GPS Configuration

    /// <summary>
    /// Vibration-triggered GPS configuration for motion detection settings
    /// </summary>
    public class VibrationGpsConfig : BaseConfig, AppRootSettings.IMultiCommandConfig, IQueryableConfig
    {
        public string VibrationGpsControlTooltip { get; set; } = "Configure vibration-triggered GPS location settings for motion detection";
        public string VibrationWakeupTimeTooltip { get; set; } = "Set the vibration wake-up time in minutes (0 = Always On, range: 0-300min)";
        public string VibrationSensitivityControlTooltip { get; set; } = "Configure vibration sensitivity settings for motion detection";
        public string VibrationDetectionTimeTooltip { get; set; } = "Set the detection time for vibration sensing (range: 10-300s)";
        public string GpsTriggerThresholdTooltip { get; set; } = "Set the GPS trigger threshold (number of times, range: 1-20)";
        public string AlarmTriggerThresholdTooltip { get; set; } = "Set the alarm trigger threshold (number of times, range: 1-20)";
        public string VibrationDetectionIntervalTooltip { get; set; } = "Set the detection interval for vibration sensing (range: 1-3s)";

        #region 属性定义

        private uint _wakeupTimeMin;
        /// <summary>
        /// Vibration wake-up time in minutes (0 = Always On mode, range: 0-300min, default: 3min)
        /// </summary>
        public uint WakeupTimeMin
        {
            get => _wakeupTimeMin;
            set { _wakeupTimeMin = value; OnPropertyChanged(); }
        }

        private uint _detectionTimeSec;
        /// <summary>
        /// Detection time in seconds (range: 10-300s, default: 10s)
        /// </summary>
        public uint DetectionTimeSec
        {
            get => _detectionTimeSec;
            set { _detectionTimeSec = value; OnPropertyChanged(); }
        }

        private uint _gpsTriggerThreshold;
        /// <summary>
        /// GPS trigger threshold in number of times (range: 1-20, default: 2)
        /// </summary>
        public uint GpsTriggerThreshold
        {
            get => _gpsTriggerThreshold;
            set { _gpsTriggerThreshold = value; OnPropertyChanged(); }
        }

        private uint _alarmTriggerThreshold;
        /// <summary>
        /// Alarm trigger threshold in number of times (range: 1-20, default: 3)
        /// </summary>
        public uint AlarmTriggerThreshold
        {
            get => _alarmTriggerThreshold;
            set { _alarmTriggerThreshold = value; OnPropertyChanged(); }
        }

        private uint _detectionIntervalSec;
        /// <summary>
        /// Detection interval in seconds (range: 1-3s, default: 1s)
        /// </summary>
        public uint DetectionIntervalSec
        {
            get => _detectionIntervalSec;
            set { _detectionIntervalSec = value; OnPropertyChanged(); }
        }

        #endregion

        #region IQueryableConfig Implementation

        public VibrationGpsConfig()
        {
            WakeupTimeMin = 3;
            DetectionTimeSec = 10;
            GpsTriggerThreshold = 2;
            AlarmTriggerThreshold = 3;
            DetectionIntervalSec = 1;
        }

        /// <summary>
        /// Get query commands for vibration-triggered GPS settings
        /// </summary>
        /// <returns>Collection of query commands (SENDS# and SENSORSET#)</returns>
        public IEnumerable<string> GetAllQueryCommands()
        {
            // SENDS is queried before SENSORSET. ParseResponse decides which reply it has by the
            // token it contains, not by the order.
            yield return GetSendsQueryCommand();
            yield return GetSensorSetQueryCommand();
        }

        /// <summary>
        /// Get primary query command (uses SENDS for vibration wake-up time)
        /// </summary>
        /// <returns>Query command string (e.g., "SENDS#")</returns>
        public string GetQueryCommand() => GetSendsQueryCommand();

        /// <summary>
        /// Get SENDS query command
        /// </summary>
        /// <returns>Query command string (e.g., "SENDS#")</returns>
        public string GetSendsQueryCommand() => "SENDS#";

        /// <summary>
        /// Get SENSORSET query command
        /// </summary>
        /// <returns>Query command string (e.g., "SENSORSET#")</returns>
        public string GetSensorSetQueryCommand() => "SENSORSET#";

        /// <summary>
        /// Generate configuration command for vibration wake-up time
        /// Format: SENDS,dt# (e.g., SENDS,3#)
        /// </summary>
        /// <returns>SENDS command string</returns>
        public string GenerateSendsCommand()
        {
            // 0 is a valid value and is sent as "SENDS,0#", meaning always on.
            return $"SENDS,{WakeupTimeMin}#";
        }

        /// <summary>
        /// Generate configuration command for vibration sensor settings
        /// Format: SENSORSET,t1,x1,x2,x3# (e.g., SENSORSET,10,2,3,1#)
        /// </summary>
        /// <returns>SENSORSET command string</returns>
        public string GenerateSensorSetCommand()
        {
            // The field order is detection time, GPS threshold, alarm threshold, interval. With
            // the defaults this gives "SENSORSET,10,2,3,1#".
            return $"SENSORSET,{DetectionTimeSec},{GpsTriggerThreshold},{AlarmTriggerThreshold},{DetectionIntervalSec}#";
        }

        /// <summary>
        /// Parse device response and update vibration GPS configuration
        /// Handles SENDS# and SENSORSET# responses
        /// </summary>
        public void ParseResponse(string deviceResponse)
        {
            if (string.IsNullOrEmpty(deviceResponse)) return;

            // Detect response type and parse accordingly; both the "SENDS:3" and "SENDS,3" forms
            if (deviceResponse.Contains("SENDS:", StringComparison.OrdinalIgnoreCase) || deviceResponse.Contains("SENDS,", StringComparison.OrdinalIgnoreCase))
            {
                ParseSendsResponse(deviceResponse);
            }
            else if (deviceResponse.Contains("SENSORSET:", StringComparison.OrdinalIgnoreCase) || deviceResponse.Contains("SENSORSET,", StringComparison.OrdinalIgnoreCase))
            {
                ParseSensorSetResponse(deviceResponse);
            }
        }

        /// <summary>
        /// Parse SENDS# response to extract vibration wake-up time
        /// Format: SENDS:3 or SENDS,3
        /// </summary>
        private void ParseSendsResponse(string deviceResponse)
        {
            // The ";" marks the end of the reply for the extractor. An unrecognised reply leaves
            // the wake-up time unchanged.
            var values = ExtractResponseValues(deviceResponse + ";", "SENDS", 1);
            if (values.Length == 0) return;

            // The range is 0-300, and 0 means always on. The return value is ignored, so the out
            // value is assigned even on a failed parse.
            TryParseUInt(values[0], out uint wakeupTime, 0, 300);
            WakeupTimeMin = wakeupTime;
        }

        /// <summary>
        /// Parse SENSORSET# response to extract vibration sensor settings
        /// Format: SENSORSET:10,2,3,1 or SENSORSET,10,2,3,1
        /// </summary>
        private void ParseSensorSetResponse(string deviceResponse)
        {
            var values = ExtractResponseValues(deviceResponse + ";", "SENSORSET", 4);
            // All four values must be present, or nothing changes. A partial reply never updates
            // only some of the fields.
            if (values.Length < 4) return;

            // Each field has its own range: 10-300 s, 1-20, 1-20 and 1-3 s. The out value is
            // assigned even when a parse fails.
            TryParseUInt(values[0], out uint detectionTime, 10, 300);
            DetectionTimeSec = detectionTime;

            TryParseUInt(values[1], out uint gpsThreshold, 1, 20);
            GpsTriggerThreshold = gpsThreshold;

            TryParseUInt(values[2], out uint alarmThreshold, 1, 20);
            AlarmTriggerThreshold = alarmThreshold;

            TryParseUInt(values[3], out uint detectionInterval, 1, 3);
            DetectionIntervalSec = detectionInterval;
        }

        #endregion
    }

    #endregion

    #region Device Visibility Converters

    /// <summary>
    /// Multi-value converter to determine group visibility based on device config
    /// Result determines if user sees the group
    /// </summary>
    public class DeviceGroupVisibilityConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // values[0] is the device config and values[1] is the group key. Either may be missing
            // or of the wrong type.
            var device = values != null && values.Length > 0 ? values[0] as DeviceConfig : null;
            string groupKey = values != null && values.Length > 1 ? values[1]?.ToString() : null;
            string viewKey = parameter?.ToString();

            // With no key, or with no device, view config or group config, the group stays
            // visible. Only an explicit disable hides it.
            if (string.IsNullOrWhiteSpace(groupKey) || string.IsNullOrWhiteSpace(viewKey))
                return Visibility.Visible;

            if (device == null)
                return Visibility.Visible;

            var viewConfig = device.GetViewConfig(viewKey);
            if (viewConfig == null)
                return Visibility.Visible;

            // A disabled view hides all of its groups, whatever each group's own settings say.
            if (!viewConfig.Enabled)
                return Visibility.Collapsed;

            var groupConfig = viewConfig.GetGroupBoxConfig(groupKey);
            if (groupConfig == null)
                return Visibility.Visible;

            // The group shows only when it is both enabled and visible.
            return groupConfig.Enabled && groupConfig.Visible
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        public object[] ConvertBack(
            object value,
            Type[] targetTypes,
            object parameter,
            System.Globalization.CultureInfo culture)
        {
            // Visibility is one-way only.
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Row visibility converter for number-indexed point rows (point_1..N).
    /// Parameter format: "ViewConfigKey|GroupBoxConfigKey|Index"
    /// </summary>
    public class DeviceIndexedRowVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var device = value as DeviceConfig;
            string parameterText = parameter?.ToString();
            if (string.IsNullOrWhiteSpace(parameterText))
                return Visibility.Visible;

            // Example: "data|static_point|3" splits into view "data", group "static_point" and
            // index 3.
            var segments = parameterText.Split('|');
            // A malformed parameter leaves the row visible.
            if (segments.Length != 3)
                return Visibility.Visible;

            string viewKey = segments[0];
            string groupKey = segments[1];
            if (!int.TryParse(segments[2], out int index))
                return Visibility.Visible;

            if (device == null)
                return Visibility.Visible;

            var groupConfig = device.GetViewConfig(viewKey)?.GetGroupBoxConfig(groupKey);
            // A group with no MaxNumbers shows every row.
            int? maxNumbers = groupConfig?.MaxNumbers;
            if (!maxNumbers.HasValue)
                return Visibility.Visible;

            // Indexes are 1-based. With MaxNumbers 4, rows 1-4 show and row 5 is hidden. With
            // MaxNumbers 0, every row is hidden.
            return index <= maxNumbers.Value
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        public object ConvertBack(
            object value,
            Type targetType,
            object parameter,
            System.Globalization.CultureInfo culture)
        {
            // Visibility is one-way only.
            throw new NotSupportedException();
        }
    }

    #endregion
}
