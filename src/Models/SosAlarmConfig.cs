using System;

namespace LanmeLia.Models
{
    /// <summary>
    /// SOS alarm configuration
    /// Command: SOSALM,<state>,<way># or SOSALM#
    /// Default: SOSALM,OFF/ON,1#
    /// </summary>
    public class SosAlarmConfig : BaseConfig, IQueryableConfig
    {
        private bool _isEnabled;
        private AlarmUploadMethod _uploadMethod;

        /// <summary>
        /// Whether SOS alarm is enabled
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

        public string SosAlarmControlTooltip { get; set; } = "Configure SOS button press detection and alarm settings";
        public string SosAlarmSwitchTooltip { get; set; } = "Enable or disable SOS alarm functionality";
        public string SosAlarmUploadMethodTooltip { get; set; } = "Select the method for uploading SOS alarm data (GPRS, SMS+GPRS, etc.)";

        /// <summary>
        /// Initialize with default values
        /// </summary>
        public SosAlarmConfig()
        {
            IsEnabled = true;
            UploadMethod = AlarmUploadMethod.GprsOnly;
        }

        /// <summary>
        /// Get query command for SOS alarm configuration
        /// </summary>
        /// <returns>SOSALM command</returns>
        public string GetQueryCommand()
        {
            return "SOSALM#";
        }

        /// <summary>
        /// Generate command for SOS alarm configuration
        /// </summary>
        /// <returns>SOS alarm command</returns>
        public string GenerateCommand()
        {
            // When disabled, the upload method is not sent.
            if (!IsEnabled)
            {
                return "SOSALM,OFF#";
            }

            // The method goes out as its integer enum value, for example SOSALM,ON,1# for value 1.
            return $"SOSALM,ON,{(int)UploadMethod}#";
        }

        /// <summary>
        /// Parse response from device for SOS alarm configuration
        /// Response format: SOSALM:ON/OFF,way#
        /// </summary>
        /// <param name="deviceResponse">Response string from device</param>
        public void ParseResponse(string deviceResponse)
        {
            // Two values follow the SOSALM key: state and upload method.
            string[] values = ExtractResponseValues(deviceResponse + ";", "SOSALM", 2);

            // A response with fewer than two values leaves both properties unchanged.
            if (values.Length < 2)
            {
                return;
            }

            // Any state text other than "ON" (case ignored) disables the alarm.
            IsEnabled = string.Equals(values[0], "ON", StringComparison.OrdinalIgnoreCase);

            // IsDefined rejects numeric strings that TryParse accepts but the enum does not name.
            // In that case the method is unchanged.
            if (Enum.TryParse<AlarmUploadMethod>(values[1], out AlarmUploadMethod uploadMethod) &&
                Enum.IsDefined(typeof(AlarmUploadMethod), uploadMethod))
            {
                UploadMethod = uploadMethod;
            }
        }
    }
}
