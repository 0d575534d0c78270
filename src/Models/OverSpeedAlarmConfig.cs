using System;

namespace LanmeLia.Models
{
    /// <summary>
    /// Overspeed alarm configuration
    /// Command: SPEED,<ON/OFF>,<B>,<C>,<A>#
    /// Default: SPEED,ON,30,120,0#
    /// </summary>
    public class OverSpeedAlarmConfig : BaseConfig, IQueryableConfig
    {
        private bool _isEnabled;
        private AlarmUploadMethod _uploadMethod;
        private uint _bSeconds;
        private uint _cSpeedKmh;

        /// <summary>
        /// Whether overspeed alarm is enabled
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
        /// B time in seconds (trigger time, 5-600s)
        /// </summary>
        public uint BSeconds
        {
            get => _bSeconds;
            set
            {
                _bSeconds = value;
                OnPropertyChanged(nameof(BSeconds));
            }
        }

        /// <summary>
        /// C speed limit in km/h (1-255 km/h)
        /// </summary>
        public uint CSpeedKmh
        {
            get => _cSpeedKmh;
            set
            {
                _cSpeedKmh = value;
                OnPropertyChanged(nameof(CSpeedKmh));
            }
        }

        public string OverSpeedAlarmControlTooltip { get; set; } = "Configure overspeed detection and alarm settings";
        public string OverSpeedAlarmSwitchTooltip { get; set; } = "Enable or disable overspeed alarm functionality";
        public string OverSpeedAlarmUploadMethodTooltip { get; set; } = "Select the method for uploading overspeed alarm data";

        /// <summary>
        /// Initialize with default values
        /// </summary>
        public OverSpeedAlarmConfig()
        {
            IsEnabled = true;
            UploadMethod = AlarmUploadMethod.GprsOnly;
            // The default of 30 s lies inside the 5–600 s range the parser accepts.
            BSeconds = 30;      // Default: 30 seconds
            CSpeedKmh = 120;    // Default: 120 km/h
        }

        /// <summary>
        /// Get query command for overspeed alarm configuration
        /// </summary>
        /// <returns>SPEED command</returns>
        public string GetQueryCommand()
        {
            return "SPEED#";
        }

        /// <summary>
        /// Generate command for overspeed alarm configuration
        /// </summary>
        /// <returns>Overspeed alarm command</returns>
        public string GenerateCommand()
        {
            // The OFF form sends no trigger time, speed or method.
            if (!IsEnabled)
            {
                return "SPEED,OFF#";
            }

            // Format: SPEED,ON,<B>,<C>,<A>#
            return $"SPEED,ON,{BSeconds},{CSpeedKmh},{(int)UploadMethod}#";
        }

        /// <summary>
        /// Parse response from device for overspeed alarm configuration
        /// Response format: SPEED,<state>,<B>,<C>,<A>#
        /// Where state: ON/OFF, B: trigger time in seconds, C: speed in km/h, A: upload method
        /// </summary>
        /// <param name="deviceResponse">Response string from device</param>
        public void ParseResponse(string deviceResponse)
        {
            string[] values = ExtractResponseValues(deviceResponse + ";", "SPEED", 4);

            // Only an empty result aborts here. Each later field is checked for presence on its
            // own, so a partial response updates the fields it contains.
            if (values.Length == 0)
            {
                return;
            }

            // Only "ON" (any case) counts as enabled.
            IsEnabled = string.Equals(values[0], "ON", StringComparison.OrdinalIgnoreCase);

            // An OFF state stops parsing. B, C and the upload method keep their previous values
            // even if the response carries them.
            if (!IsEnabled)
            {
                return;
            }

            // Trigger time is taken only when it parses within 5–600 s. Otherwise the current
            // value stays.
            if (values.Length >= 2 && TryParseUInt(values[1], out uint bSeconds, 5, 600))
            {
                BSeconds = bSeconds;
            }

            // Speed limit is taken only within 1–255 km/h.
            if (values.Length >= 3 && TryParseUInt(values[2], out uint cSpeed, 1, 255))
            {
                CSpeedKmh = cSpeed;
            }

            // The upload method is the last field for SPEED. POWERALM puts it before its timings.
            if (values.Length >= 4 && Enum.TryParse<AlarmUploadMethod>(values[3], out AlarmUploadMethod uploadMethod) &&
                Enum.IsDefined(typeof(AlarmUploadMethod), uploadMethod))
            {
                UploadMethod = uploadMethod;
            }
        }
    }
}
