using System;

namespace LanmeLia.Models
{
    /// <summary>
    /// Power supply off and power failure alarm configuration
    /// Command: POWERALM,<ON/OFF>,<a>,<t1>,<t2>#
    /// Default: POWERALM,ON,1,5,30#
    /// </summary>
    public class PowerOffAlarmConfig : BaseConfig, IQueryableConfig
    {
        private bool _isEnabled;
        private AlarmUploadMethod _uploadMethod;
        private uint _t1Seconds;
        private uint _t2Seconds;

        /// <summary>
        /// Whether power off alarm is enabled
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
        /// T1 time in seconds (valid alarm cycle)
        /// </summary>
        public uint T1Seconds
        {
            get => _t1Seconds;
            set
            {
                _t1Seconds = value;
                OnPropertyChanged(nameof(T1Seconds));
            }
        }

        /// <summary>
        /// T2 time in seconds (alarm interval)
        /// </summary>
        public uint T2Seconds
        {
            get => _t2Seconds;
            set
            {
                _t2Seconds = value;
                OnPropertyChanged(nameof(T2Seconds));
            }
        }

        public string PowerOffAlarmControlTooltip { get; set; } = "Configure power off/failure detection and alarm settings";
        public string PowerOffAlarmSwitchTooltip { get; set; } = "Enable or disable power off alarm functionality";
        public string PowerOffAlarmUploadMethodTooltip { get; set; } = "Select the method for uploading power off alarm data";

        /// <summary>
        /// Initialize with default values
        /// </summary>
        public PowerOffAlarmConfig()
        {
            IsEnabled = true;
            UploadMethod = AlarmUploadMethod.GprsOnly;
            T1Seconds = 5; // Default: 5s [2-60]
            T2Seconds = 30; // Default: 30s [0-3600]
        }

        /// <summary>
        /// Get query command for power off alarm configuration
        /// </summary>
        /// <returns>POWERALM command</returns>
        public string GetQueryCommand()
        {
            return "POWERALM#";
        }

        /// <summary>
        /// Generate command for power off alarm configuration
        /// </summary>
        /// <returns>Power off alarm command</returns>
        public string GenerateCommand()
        {
            // Disabling sends only the state. The method, T1 and T2 are not included.
            if (!IsEnabled)
            {
                return "POWERALM,OFF#";
            }

            // The field order is method, then T1, then T2. The defaults give
            // POWERALM,ON,<method>,5,30#.
            return $"POWERALM,ON,{(int)UploadMethod},{T1Seconds},{T2Seconds}#";
        }

        /// <summary>
        /// Parse response from device for power off alarm configuration
        /// Response format: <state,a> or <state,a,t1> or <state,a,t1,t2>
        /// </summary>
        /// <param name="deviceResponse">Response string from device</param>
        public void ParseResponse(string deviceResponse)
        {
            // Up to four values are taken: state, method, T1, T2. The shorter forms leave the
            // trailing times out.
            string[] values = ExtractResponseValues(deviceResponse + ";", "PowerAlm", 4);

            // Two values is the shortest accepted form. Anything shorter leaves every property
            // unchanged.
            if (values.Length < 2)
            {
                return;
            }

            // Unlike SPEED, an OFF state does not stop parsing. Method and times are still updated
            // from the response.
            IsEnabled = string.Equals(values[0], "ON", StringComparison.OrdinalIgnoreCase);

            if (Enum.TryParse<AlarmUploadMethod>(values[1], out AlarmUploadMethod uploadMethod) &&
                Enum.IsDefined(typeof(AlarmUploadMethod), uploadMethod))
            {
                UploadMethod = uploadMethod;
            }

            // T1 is accepted only within 2–60 s. If it is missing or out of range, the current
            // value is kept.
            if (values.Length >= 3 && TryParseUInt(values[2], out uint t1, 2, 60))
            {
                T1Seconds = t1;
            }

            // T2 is accepted within 0–3600 s, so zero is a valid interval.
            if (values.Length >= 4 && TryParseUInt(values[3], out uint t2, 0, 3600))
            {
                T2Seconds = t2;
            }
        }
    }
}
