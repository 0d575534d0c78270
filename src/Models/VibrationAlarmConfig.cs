using System;

namespace LanmeLia.Models
{
    /// <summary>
    /// Vibration alarm configuration
    /// Command: SENALM,<state>,<way># or SENALM#
    /// Default: SENALM,OFF/ON,1#
    /// </summary>
    public class VibrationAlarmConfig : BaseConfig, IQueryableConfig
    {
        private bool _isEnabled;
        private AlarmUploadMethod _uploadMethod;

        /// <summary>
        /// Whether vibration alarm is enabled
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

        public string VibrationAlarmControlTooltip { get; set; } = "Configure vibration detection and alarm settings for the device";
        public string VibrationAlarmSwitchTooltip { get; set; } = "Enable or disable vibration alarm functionality";
        public string VibrationAlarmUploadMethodTooltip { get; set; } = "Select the method for uploading vibration alarm data (GPRS, SMS+GPRS, etc.)";

        /// <summary>
        /// Initialize with default values
        /// </summary>
        public VibrationAlarmConfig()
        {
            IsEnabled = true;
            UploadMethod = AlarmUploadMethod.GprsOnly;
        }

        /// <summary>
        /// Get query command for Vibration alarm configuration
        /// </summary>
        /// <returns>SENALM command</returns>
        public string GetQueryCommand()
        {
            return "SENALM#";
        }

        /// <summary>
        /// Generate command for vibration alarm configuration
        /// </summary>
        /// <returns>Vibration alarm command</returns>
        public string GenerateCommand()
        {
            // The OFF form omits the upload method.
            if (!IsEnabled)
            {
                return "SENALM,OFF#";
            }

            // The method is written as its numeric enum value. Value 1 yields SENALM,ON,1#.
            return $"SENALM,ON,{(int)UploadMethod}#";
        }

        /// <summary>
        /// Parse response from device for Vibration alarm configuration
        /// Response format: SENALM:ON/OFF,way#
        /// </summary>
        /// <param name="deviceResponse">Response string from device</param>
        public void ParseResponse(string deviceResponse)
        {
            // Two values are expected after the SENALM key, in the order state then upload method.
            string[] values = ExtractResponseValues(deviceResponse + ";", "SENALM", 2);

            // Fewer than two values means nothing is updated.
            if (values.Length < 2)
            {
                return;
            }

            // Only "ON" in any case enables the alarm. "1" reads as disabled.
            IsEnabled = string.Equals(values[0], "ON", StringComparison.OrdinalIgnoreCase);

            // A number outside the enum passes TryParse but fails IsDefined, which leaves the
            // current method.
            if (Enum.TryParse<AlarmUploadMethod>(values[1], out AlarmUploadMethod uploadMethod) &&
                Enum.IsDefined(typeof(AlarmUploadMethod), uploadMethod))
            {
                UploadMethod = uploadMethod;
            }
        }
    }
}
