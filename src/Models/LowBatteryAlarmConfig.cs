using System;

namespace LanmeLia.Models
{
    /// <summary>
    /// Low battery alarm configuration
    /// Command: BATALM,<state>,<way># or BATALM#
    /// Default: BATALM,OFF/ON,1#
    /// </summary>
    public class LowBatteryAlarmConfig : BaseConfig, IQueryableConfig
    {
        private bool _isEnabled;
        private AlarmUploadMethod _uploadMethod;

        /// <summary>
        /// Whether low battery alarm is enabled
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

        public string LowBatteryAlarmControlTooltip { get; set; } = "Configure low battery detection and alarm settings";
        public string LowBatteryAlarmSwitchTooltip { get; set; } = "Enable or disable low battery alarm functionality";
        public string LowBatteryAlarmUploadMethodTooltip { get; set; } = "Select the method for uploading low battery alarm data";

        /// <summary>
        /// Initialize with default values
        /// </summary>
        public LowBatteryAlarmConfig()
        {
            IsEnabled = true;
            UploadMethod = AlarmUploadMethod.GprsOnly;
        }

        /// <summary>
        /// Get query command for BatteryAlarm configuration
        /// </summary>
        /// <returns>BATALM command</returns>
        public string GetQueryCommand()
        {
            return "BATALM#";
        }

        /// <summary>
        /// Generate command for low battery alarm configuration
        /// </summary>
        /// <returns>Low battery alarm command</returns>
        public string GenerateCommand()
        {
            // Only the state is sent when disabled. The upload method is left out of the command.
            if (!IsEnabled)
            {
                return "BATALM,OFF#";
            }

            // The method is sent as its numeric enum value. A method whose value is 1 gives
            // BATALM,ON,1#.
            return $"BATALM,ON,{(int)UploadMethod}#";
        }

        /// <summary>
        /// Parse response from device for low battery alarm configuration
        /// Response format: BATALM:ON/OFF,way#
        /// </summary>
        /// <param name="deviceResponse">Response string from device</param>
        public void ParseResponse(string deviceResponse)
        {
            // Two values are expected after the BATALM key: state and upload method.
            string[] values = ExtractResponseValues(deviceResponse + ";", "BATALM", 2);

            // A response with fewer than two values leaves both properties as they were.
            if (values.Length < 2)
            {
                return;
            }

            // Only "ON" (any case) enables the alarm. "1" or any other text reads as disabled.
            IsEnabled = string.Equals(values[0], "ON", StringComparison.OrdinalIgnoreCase);

            // A numeric string outside the enum passes TryParse but fails IsDefined, so the
            // current method is kept.
            if (Enum.TryParse<AlarmUploadMethod>(values[1], out AlarmUploadMethod uploadMethod) &&
                Enum.IsDefined(typeof(AlarmUploadMethod), uploadMethod))
            {
                UploadMethod = uploadMethod;
            }
        }
    }
}
