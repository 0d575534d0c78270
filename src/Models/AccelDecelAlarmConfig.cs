namespace LanmeLia.Models
{
    /// <summary>
    /// Acceleration/deceleration alarm configuration
    /// Command for acceleration: ACCEL,ON/OFF,way,alarm threshold#
    /// Command for deceleration: DECEL,ON/OFF,way,alarm threshold#
    /// Default for acceleration: ACCEL,OFF#
    /// Default for deceleration: DECEL,OFF#
    /// </summary>
    public class AccelDecelAlarmConfig : BaseConfig, IQueryableConfig
    {
        private bool _isEnabled;
        private AlarmUploadMethod _uploadMethod;
        private double _threshold;

        /// <summary>
        /// Whether acceleration/deceleration alarm is enabled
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

        /// <summary>
        /// Alarm upload method
        /// </summary>
        public AlarmUploadMethod UploadMethod
        {
            get => _uploadMethod;
            set
            {
                _uploadMethod = value;
                OnPropertyChanged(nameof(UploadMethod));
            }
        }

        /// <summary>
        /// Alarm threshold (default: 3.0, range: 0.1-10.0)
        /// </summary>
        public double Threshold
        {
            get => _threshold;
            set
            {
                _threshold = value;
                OnPropertyChanged(nameof(Threshold));
            }
        }

        /// <summary>
        /// These English texts are the fallbacks that ApplyLocalization passes to LT.
        /// </summary>
        public string AccelDecelAlarmControlTooltip { get; set; } = "Configure rapid acceleration/deceleration detection and alarm settings";
        public string AccelDecelAlarmSwitchTooltip { get; set; } = "Enable or disable acceleration/deceleration alarm functionality";
        public string AccelDecelAlarmUploadMethodTooltip { get; set; } = "Select the method for uploading acceleration/deceleration alarm data";

        /// <summary>
        /// Initialize with default values
        /// </summary>
        public AccelDecelAlarmConfig()
        {
            // AlarmSettingViewSettings overrides Threshold after this constructor runs: 3.0 for
            // acceleration and 4.0 for deceleration.
            IsEnabled = true;
            UploadMethod = AlarmUploadMethod.GprsOnly;
            Threshold = 3.0; // Default threshold 3.0
        }

        /// <summary>
        /// Get query command for acceleration alarm configuration
        /// </summary>
        /// <returns>ACCEL command</returns>
        public string GetQueryCommand()
        {
            // This overload always asks for ACCEL. The deceleration instance needs
            // GetQueryCommand(false) to get DECEL#.
            return "ACCEL#";
        }

        /// <summary>
        /// Get query command for acceleration or deceleration alarm configuration
        /// </summary>
        /// <param name="isAcceleration">True for ACCEL, false for DECEL</param>
        /// <returns>Query command</returns>
        public string GetQueryCommand(bool isAcceleration)
        {
            return isAcceleration ? "ACCEL#" : "DECEL#";
        }

        /// <summary>
        /// Generate command for acceleration or deceleration alarm configuration
        /// </summary>
        /// <param name="isAcceleration">True for ACCEL, false for DECEL</param>
        /// <returns>Command string</returns>
        public string GenerateCommand(bool isAcceleration)
        {
            string commandType = isAcceleration ? "ACCEL" : "DECEL";

            // The OFF form carries only the command type. Upload method and threshold are not
            // sent.
            if (!IsEnabled)
            {
                return $"{commandType},OFF#";
            }

            // The invariant culture and one decimal always give a dot separator, so a
            // comma-decimal locale cannot produce "3,0" and an extra field. A threshold of 3.04 is
            // sent as 3.0.
            return $"{commandType},ON,{(int)UploadMethod},{Threshold.ToString("F1", System.Globalization.CultureInfo.InvariantCulture)}#";
        }

        /// <summary>
        /// Parse response from device for acceleration or deceleration alarm configuration
        /// Response format: ACCEL:ON,0,3.0 or DECEL:ON,0,4.0
        /// </summary>
        /// <param name="deviceResponse">Response string from device</param>
        public void ParseResponse(string deviceResponse)
        {
            // The key is picked from the response text, not from which instance is parsing. Any
            // response without "ACCEL:" (case ignored) is read under the DECEL key, even by the
            // acceleration instance.
            string responseKey = deviceResponse.Contains("ACCEL:", StringComparison.OrdinalIgnoreCase) ? "ACCEL" : "DECEL";
            // Three values are expected, in the order state, upload method, threshold.
            string[] values = ExtractResponseValues(deviceResponse + ";", responseKey, 3);

            // A response with fewer than three values leaves every property unchanged.
            if (values.Length < 3)
            {
                return;
            }

            IsEnabled = string.Equals(values[0], "ON", StringComparison.OrdinalIgnoreCase);

            // Enum.TryParse also accepts numeric text such as "9". IsDefined keeps the current
            // method unless the number names a defined member.
            if (Enum.TryParse<AlarmUploadMethod>(values[1], out AlarmUploadMethod uploadMethod) &&
                Enum.IsDefined(typeof(AlarmUploadMethod), uploadMethod))
            {
                UploadMethod = uploadMethod;
            }

            // The bounds 0.1 and 10.0 match the threshold range given on the property.
            TryParseDouble(values[2], out double threshold, 0.1, 10.0);
            Threshold = threshold;
        }
    }
}
