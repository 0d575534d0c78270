namespace LanmeLia.Models
{
    /// <summary>
    /// Sharp turn alarm configuration
    /// Default: RASHTURNALM,<OFF/ON>,<a>,<b>,<c>,<d>
    /// </summary>
    public class RushTurnAlarmConfig : BaseConfig, IQueryableConfig
    {
        private bool _isEnabled;
        private AlarmUploadMethod _uploadMethod;
        private uint _angleThreshold;
        private uint _speedThresholdKmh;
        private uint _detectionTimeSec;

        /// <summary>
        /// Whether sharp turn alarm is enabled
        /// </summary>
        public bool IsEnabled
        {
            get => _isEnabled;
            set { _isEnabled = value; OnPropertyChanged(nameof(IsEnabled)); }
        }

        /// <summary>
        /// Alarm upload method (a) - Default: 1 (Network only)
        /// </summary>
        public AlarmUploadMethod UploadMethod
        {
            get => _uploadMethod;
            set { _uploadMethod = value; OnPropertyChanged(nameof(UploadMethod)); }
        }

        /// <summary>
        /// Angle threshold in degrees (b) - Default: 20 degrees
        /// </summary>
        public uint AngleThreshold
        {
            get => _angleThreshold;
            set { _angleThreshold = value; OnPropertyChanged(nameof(AngleThreshold)); }
        }

        /// <summary>
        /// Vehicle speed threshold in km/h (c) - Default: 50 km/h
        /// </summary>
        public uint SpeedThresholdKmh
        {
            get => _speedThresholdKmh;
            set { _speedThresholdKmh = value; OnPropertyChanged(nameof(SpeedThresholdKmh)); }
        }

        /// <summary>
        /// Detection time in seconds (d) - Default: 3 seconds
        /// </summary>
        public uint DetectionTimeSec
        {
            get => _detectionTimeSec;
            set { _detectionTimeSec = value; OnPropertyChanged(nameof(DetectionTimeSec)); }
        }

        public string RushTurnAlarmControlTooltip { get; set; } = "Configure sharp turn detection and alarm settings";
        public string RushTurnAlarmSwitchTooltip { get; set; } = "Enable or disable rush turn alarm functionality";
        public string RushTurnAlarmUploadMethodTooltip { get; set; } = "Select the method for uploading rush turn alarm data";

        /// <summary>
        /// Initialize with default values
        /// </summary>
        public RushTurnAlarmConfig()
        {
            // This is the only alarm in these models that defaults to disabled.
            IsEnabled = false;
            UploadMethod = AlarmUploadMethod.GprsOnly;
            AngleThreshold = 20;
            SpeedThresholdKmh = 50;
            DetectionTimeSec = 3;
        }

        /// <summary>
        /// Get query command for sharp turn alarm configuration
        /// </summary>
        public string GetQueryCommand()
        {
            return "RASHTURNALM#";
        }

        /// <summary>
        /// Generate command for sharp turn alarm configuration
        /// Format: RASHTURNALM,<OFF/ON>,<a>,<b>,<c>,<d>
        /// </summary>
        public string GenerateCommand()
        {
            // This command always carries all five fields, even when OFF, unlike the other alarms.
            // The defaults give RASHTURNALM,OFF,<method>,20,50,3#.
            return $"RASHTURNALM,{(IsEnabled ? "ON" : "OFF")},{(int)UploadMethod},{AngleThreshold},{SpeedThresholdKmh},{DetectionTimeSec}#";
        }

        /// <summary>
        /// Parse response from device for sharp turn alarm configuration
        /// Response format: RASHTURNALM:<state,a,b,c,d>
        /// </summary>
        public void ParseResponse(string deviceResponse)
        {
            // Five values are expected: state, method, angle, speed, detection time.
            string[] values = ExtractResponseValues(deviceResponse + ";", "RASHTURNALM", 5);

            // All five must be present. A shorter response changes nothing, not even the state.
            if (values.Length < 5) return;

            // "1" is accepted as enabled along with "ON". The other parsers here accept only "ON".
            IsEnabled = values[0] == "1" || string.Equals(values[0], "ON", StringComparison.OrdinalIgnoreCase);
            
            if (Enum.TryParse<AlarmUploadMethod>(values[1], out AlarmUploadMethod uploadMethod) && 
                Enum.IsDefined(typeof(AlarmUploadMethod), uploadMethod))
            {
                UploadMethod = uploadMethod;
            }

            // Angle is accepted within 10–180 degrees. Each of these three fields falls back to
            // its current value independently.
            if (TryParseUInt(values[2], out uint angleThreshold, 10, 180)) AngleThreshold = angleThreshold;
            // The speed threshold is accepted within 10–200 km/h.
            if (TryParseUInt(values[3], out uint speedThreshold, 10, 200)) SpeedThresholdKmh = speedThreshold;
            // Detection time is accepted within 1–30 s.
            if (TryParseUInt(values[4], out uint detectionTime, 1, 30)) DetectionTimeSec = detectionTime;
        }
    }
}
