
/*
 * Gathers the fourteen alarm configuration objects of the settings view into one holder and
 * connects them to device queries. GetAllQueryCommands yields one query string per alarm, and a
 * reply to one of those commands is handed to ParseBatchResponse together with the command, which
 * picks the target object by matching the command text. Acceleration and deceleration share the
 * AccelDecelAlarmConfig class and are told apart only by their starting thresholds, the bool
 * passed to GetQueryCommand and the branch chosen in ParseBatchResponse. The constructor runs
 * every tooltip through the localization lookup.
 */
namespace LanmeLia.Models
{
    /// <summary>
    /// Central container for all alarm settings configurations
    /// </summary>
    public class AlarmSettingViewSettings
    {
        /// <summary>
        /// Forwards to SystemViewSettings.LT; every call site below passes the target property's
        /// current text as the fallback argument.
        /// </summary>
        static string LT(string key, string fallback) => SystemViewSettings.LT(key, fallback);
        /// <summary>
        /// Vibration alarm configuration
        /// </summary>
        public VibrationAlarmConfig VibrationAlarm { get; set; } = new();
        
        /// <summary>
        /// SOS button alarm configuration
        /// </summary>
        public SosAlarmConfig SosAlarm { get; set; } = new();
        
        /// <summary>
        /// Power off/failure alarm configuration
        /// </summary>
        public PowerOffAlarmConfig PowerOffAlarm { get; set; } = new();
        
        /// <summary>
        /// Low battery alarm configuration  
        /// </summary>
        public LowBatteryAlarmConfig LowBatteryAlarm { get; set; } = new();
        
        /// <summary>
        /// Overspeed alarm configuration
        /// </summary>
        public OverSpeedAlarmConfig OverSpeedAlarm { get; set; } = new();
        
        /// <summary>
        /// Rush turn alarm configuration
        /// </summary>
        public RushTurnAlarmConfig RushTurnAlarm { get; set; } = new();
        
        /// <summary>
        /// Acceleration alarm configuration
        /// </summary>
        public AccelDecelAlarmConfig AccelerationAlarm { get; set; } = new() { Threshold = 3.0 };
        
        /// <summary>
        /// Deceleration alarm configuration
        /// </summary>
        public AccelDecelAlarmConfig DecelerationAlarm { get; set; } = new() { Threshold = 4.0 };
        
        /// <summary>
        /// Collision alarm configuration
        /// </summary>
        public CollisionAlarmConfig CollisionAlarm { get; set; } = new();
        
        /// <summary>
        /// Acceleration change alarm configuration
        /// </summary>
        public AccChangeAlarmConfig AccChangeAlarm { get; set; } = new();
        
        /// <summary>
        /// Engine idle detection alarm configuration
        /// </summary>
        public EngineIdleAlarmConfig EngineIdleAlarm { get; set; } = new();
        
        /// <summary>
        /// Vehicle engine on/off detection alarm configuration
        /// </summary>
        public EngineOnOffAlarmConfig EngineOnOffAlarm { get; set; } = new();
        
        /// <summary>
        /// External power on/off alarm configuration
        /// </summary>
        public ExternalPowerAlarmConfig ExternalPowerAlarm { get; set; } = new();
        
        /// <summary>
        /// Normalized speed alarm configuration
        /// </summary>
        public NormalizedSpeedAlarmConfig NormalizedSpeedAlarm { get; set; } = new();
        
        /// <summary>
        /// Initialize with default view settings
        /// </summary>
        public AlarmSettingViewSettings()
        {
            // Runs after the property initializers, so all fourteen objects already exist and each
            // tooltip still holds the text set in its own class when that text is passed as
            // fallback.
            ApplyLocalization();
        }

        /// <summary>
        /// Each assignment reads a tooltip, looks it up by key with that text as fallback and
        /// writes the result back into the same property. Because the fallback is the current
        /// value, a second call passes whatever the first call stored, not the class's original
        /// default text.
        /// </summary>
        public void ApplyLocalization()
        {
            // Keys follow the pattern tooltip.alarm.<alarm>.control, .switch and .upload; a new
            // alarm property needs its own three lines here, or its tooltips keep the defaults
            // from its class.
            VibrationAlarm.VibrationAlarmControlTooltip = LT("tooltip.alarm.vibration.control", VibrationAlarm.VibrationAlarmControlTooltip);
            VibrationAlarm.VibrationAlarmSwitchTooltip = LT("tooltip.alarm.vibration.switch", VibrationAlarm.VibrationAlarmSwitchTooltip);
            VibrationAlarm.VibrationAlarmUploadMethodTooltip = LT("tooltip.alarm.vibration.upload", VibrationAlarm.VibrationAlarmUploadMethodTooltip);

            SosAlarm.SosAlarmControlTooltip = LT("tooltip.alarm.sos.control", SosAlarm.SosAlarmControlTooltip);
            SosAlarm.SosAlarmSwitchTooltip = LT("tooltip.alarm.sos.switch", SosAlarm.SosAlarmSwitchTooltip);
            SosAlarm.SosAlarmUploadMethodTooltip = LT("tooltip.alarm.sos.upload", SosAlarm.SosAlarmUploadMethodTooltip);

            PowerOffAlarm.PowerOffAlarmControlTooltip = LT("tooltip.alarm.power_off.control", PowerOffAlarm.PowerOffAlarmControlTooltip);
            PowerOffAlarm.PowerOffAlarmSwitchTooltip = LT("tooltip.alarm.power_off.switch", PowerOffAlarm.PowerOffAlarmSwitchTooltip);
            PowerOffAlarm.PowerOffAlarmUploadMethodTooltip = LT("tooltip.alarm.power_off.upload", PowerOffAlarm.PowerOffAlarmUploadMethodTooltip);

            LowBatteryAlarm.LowBatteryAlarmControlTooltip = LT("tooltip.alarm.low_battery.control", LowBatteryAlarm.LowBatteryAlarmControlTooltip);
            LowBatteryAlarm.LowBatteryAlarmSwitchTooltip = LT("tooltip.alarm.low_battery.switch", LowBatteryAlarm.LowBatteryAlarmSwitchTooltip);
            LowBatteryAlarm.LowBatteryAlarmUploadMethodTooltip = LT("tooltip.alarm.low_battery.upload", LowBatteryAlarm.LowBatteryAlarmUploadMethodTooltip);

            OverSpeedAlarm.OverSpeedAlarmControlTooltip = LT("tooltip.alarm.over_speed.control", OverSpeedAlarm.OverSpeedAlarmControlTooltip);
            OverSpeedAlarm.OverSpeedAlarmSwitchTooltip = LT("tooltip.alarm.over_speed.switch", OverSpeedAlarm.OverSpeedAlarmSwitchTooltip);
            OverSpeedAlarm.OverSpeedAlarmUploadMethodTooltip = LT("tooltip.alarm.over_speed.upload", OverSpeedAlarm.OverSpeedAlarmUploadMethodTooltip);

            RushTurnAlarm.RushTurnAlarmControlTooltip = LT("tooltip.alarm.rush_turn.control", RushTurnAlarm.RushTurnAlarmControlTooltip);
            RushTurnAlarm.RushTurnAlarmSwitchTooltip = LT("tooltip.alarm.rush_turn.switch", RushTurnAlarm.RushTurnAlarmSwitchTooltip);
            RushTurnAlarm.RushTurnAlarmUploadMethodTooltip = LT("tooltip.alarm.rush_turn.upload", RushTurnAlarm.RushTurnAlarmUploadMethodTooltip);

            // AccelerationAlarm and DecelerationAlarm are both AccelDecelAlarmConfig, so they
            // carry the same three property names, and only the key segment (acceleration versus
            // deceleration) lets the two show different texts.
            AccelerationAlarm.AccelDecelAlarmControlTooltip = LT("tooltip.alarm.acceleration.control", AccelerationAlarm.AccelDecelAlarmControlTooltip);
            AccelerationAlarm.AccelDecelAlarmSwitchTooltip = LT("tooltip.alarm.acceleration.switch", AccelerationAlarm.AccelDecelAlarmSwitchTooltip);
            AccelerationAlarm.AccelDecelAlarmUploadMethodTooltip = LT("tooltip.alarm.acceleration.upload", AccelerationAlarm.AccelDecelAlarmUploadMethodTooltip);

            DecelerationAlarm.AccelDecelAlarmControlTooltip = LT("tooltip.alarm.deceleration.control", DecelerationAlarm.AccelDecelAlarmControlTooltip);
            DecelerationAlarm.AccelDecelAlarmSwitchTooltip = LT("tooltip.alarm.deceleration.switch", DecelerationAlarm.AccelDecelAlarmSwitchTooltip);
            DecelerationAlarm.AccelDecelAlarmUploadMethodTooltip = LT("tooltip.alarm.deceleration.upload", DecelerationAlarm.AccelDecelAlarmUploadMethodTooltip);

            CollisionAlarm.CollisionAlarmControlTooltip = LT("tooltip.alarm.collision.control", CollisionAlarm.CollisionAlarmControlTooltip);
            CollisionAlarm.CollisionAlarmSwitchTooltip = LT("tooltip.alarm.collision.switch", CollisionAlarm.CollisionAlarmSwitchTooltip);
            CollisionAlarm.CollisionAlarmUploadMethodTooltip = LT("tooltip.alarm.collision.upload", CollisionAlarm.CollisionAlarmUploadMethodTooltip);

            AccChangeAlarm.AccChangeAlarmControlTooltip = LT("tooltip.alarm.acc_change.control", AccChangeAlarm.AccChangeAlarmControlTooltip);
            AccChangeAlarm.AccChangeAlarmSwitchTooltip = LT("tooltip.alarm.acc_change.switch", AccChangeAlarm.AccChangeAlarmSwitchTooltip);
            AccChangeAlarm.AccChangeAlarmUploadMethodTooltip = LT("tooltip.alarm.acc_change.upload", AccChangeAlarm.AccChangeAlarmUploadMethodTooltip);

            EngineIdleAlarm.EngineIdleAlarmControlTooltip = LT("tooltip.alarm.engine_idle.control", EngineIdleAlarm.EngineIdleAlarmControlTooltip);
            EngineIdleAlarm.EngineIdleAlarmSwitchTooltip = LT("tooltip.alarm.engine_idle.switch", EngineIdleAlarm.EngineIdleAlarmSwitchTooltip);
            EngineIdleAlarm.EngineIdleAlarmUploadMethodTooltip = LT("tooltip.alarm.engine_idle.upload", EngineIdleAlarm.EngineIdleAlarmUploadMethodTooltip);

            EngineOnOffAlarm.EngineOnOffAlarmControlTooltip = LT("tooltip.alarm.engine_on_off.control", EngineOnOffAlarm.EngineOnOffAlarmControlTooltip);
            EngineOnOffAlarm.EngineOnOffAlarmSwitchTooltip = LT("tooltip.alarm.engine_on_off.switch", EngineOnOffAlarm.EngineOnOffAlarmSwitchTooltip);
            EngineOnOffAlarm.EngineOnOffAlarmUploadMethodTooltip = LT("tooltip.alarm.engine_on_off.upload", EngineOnOffAlarm.EngineOnOffAlarmUploadMethodTooltip);

            ExternalPowerAlarm.ExternalPowerAlarmControlTooltip = LT("tooltip.alarm.external_power.control", ExternalPowerAlarm.ExternalPowerAlarmControlTooltip);
            ExternalPowerAlarm.ExternalPowerAlarmSwitchTooltip = LT("tooltip.alarm.external_power.switch", ExternalPowerAlarm.ExternalPowerAlarmSwitchTooltip);
            ExternalPowerAlarm.ExternalPowerAlarmUploadMethodTooltip = LT("tooltip.alarm.external_power.upload", ExternalPowerAlarm.ExternalPowerAlarmUploadMethodTooltip);

            NormalizedSpeedAlarm.NormalizedSpeedAlarmControlTooltip = LT("tooltip.alarm.normalized_speed.control", NormalizedSpeedAlarm.NormalizedSpeedAlarmControlTooltip);
            NormalizedSpeedAlarm.NormalizedSpeedAlarmSwitchTooltip = LT("tooltip.alarm.normalized_speed.switch", NormalizedSpeedAlarm.NormalizedSpeedAlarmSwitchTooltip);
            NormalizedSpeedAlarm.NormalizedSpeedAlarmUploadMethodTooltip = LT("tooltip.alarm.normalized_speed.upload", NormalizedSpeedAlarm.NormalizedSpeedAlarmUploadMethodTooltip);
        }
        
        /// <summary>
        /// Get all queryable alarm configurations
        /// </summary>
        /// <returns>Enumerable of queryable configurations</returns>
        public IEnumerable<IQueryableConfig> GetQueryableConfigs()
        {
            // The iterator is lazy: each property is read only when the enumeration reaches it, so
            // the yielded objects are whatever the properties hold at that moment. The order
            // matches GetAllQueryCommands item for item.
            yield return VibrationAlarm;
            yield return SosAlarm;
            yield return PowerOffAlarm;
            yield return LowBatteryAlarm;
            yield return OverSpeedAlarm;
            yield return RushTurnAlarm;
            // Both accel and decel objects start at 3.0 from their own constructor; the
            // initializers then set 3.0 on AccelerationAlarm and 4.0 on DecelerationAlarm, so a
            // fresh holder yields thresholds 3.0 and 4.0 here.
            yield return AccelerationAlarm;
            yield return DecelerationAlarm;
            yield return CollisionAlarm;
            yield return AccChangeAlarm;
            yield return EngineIdleAlarm;
            yield return EngineOnOffAlarm;
            yield return ExternalPowerAlarm;
            yield return NormalizedSpeedAlarm;
        }
        
        /// <summary>
        /// Get all query commands
        /// </summary>
        /// <returns>List of query command strings</returns>
        public IEnumerable<string> GetAllQueryCommands()
        {
            // Use polymorphism to get query commands from all configurations
            yield return VibrationAlarm.GetQueryCommand();
            yield return SosAlarm.GetQueryCommand();
            yield return PowerOffAlarm.GetQueryCommand();
            yield return LowBatteryAlarm.GetQueryCommand();
            yield return OverSpeedAlarm.GetQueryCommand();
            yield return RushTurnAlarm.GetQueryCommand();
            // AccelDecelAlarmConfig's parameterless GetQueryCommand returns ACCEL# for any
            // instance, so the bool overload is what gives DecelerationAlarm its DECEL# query on
            // the next line.
            yield return AccelerationAlarm.GetQueryCommand(true); // Pass isAcceleration=true
            yield return DecelerationAlarm.GetQueryCommand(false); // Pass isAcceleration=false
            yield return CollisionAlarm.GetQueryCommand();
            yield return AccChangeAlarm.GetQueryCommand();
            yield return EngineIdleAlarm.GetQueryCommand();
            yield return EngineOnOffAlarm.GetQueryCommand();
            yield return ExternalPowerAlarm.GetQueryCommand();
            yield return NormalizedSpeedAlarm.GetQueryCommand();
        }
        
        /// <summary>
        /// Parse a device response into the configuration matching the query command
        /// </summary>
        /// <param name="deviceResponse">The response returned by the device</param>
        /// <param name="queryCommand">The query command that produced the response</param>
        public void ParseBatchResponse(string deviceResponse, string queryCommand)
        {
            // A null or empty reply leaves every config untouched; queryCommand has no null check
            // and must be non-null. Matching is case-insensitive substring search where the first
            // hit wins, so tested keys must equal what the configs' GetQueryCommand methods
            // return. SPEED# does not occur inside NSPEEDALM#, nor POWERALM# inside POWERONALM#,
            // so each reaches its own branch. An unmatched command is ignored. DECEL# fails the
            // ACCEL# test and goes to DecelerationAlarm, though
            // AccelDecelAlarmConfig.ParseResponse then picks its ACCEL or DECEL key from the reply
            // text itself.
            if (string.IsNullOrEmpty(deviceResponse)) return;
            
            // Use polymorphism to call ParseResponse on the appropriate configuration
            // based on the query command
            if (queryCommand.Contains("SENALM#", StringComparison.OrdinalIgnoreCase))
                VibrationAlarm.ParseResponse(deviceResponse);
            else if (queryCommand.Contains("SOSALM#", StringComparison.OrdinalIgnoreCase))
                SosAlarm.ParseResponse(deviceResponse);
            else if (queryCommand.Contains("POWERALM#", StringComparison.OrdinalIgnoreCase))
                PowerOffAlarm.ParseResponse(deviceResponse);
            else if (queryCommand.Contains("BATALM#", StringComparison.OrdinalIgnoreCase))
                LowBatteryAlarm.ParseResponse(deviceResponse);
            else if (queryCommand.Contains("SPEED#", StringComparison.OrdinalIgnoreCase))
                OverSpeedAlarm.ParseResponse(deviceResponse);
            else if (queryCommand.Contains("RASHTURNALM#", StringComparison.OrdinalIgnoreCase))
                RushTurnAlarm.ParseResponse(deviceResponse);
            else if (queryCommand.Contains("ACCEL#", StringComparison.OrdinalIgnoreCase))
                AccelerationAlarm.ParseResponse(deviceResponse);
            else if (queryCommand.Contains("DECEL#", StringComparison.OrdinalIgnoreCase))
                DecelerationAlarm.ParseResponse(deviceResponse);
            else if (queryCommand.Contains("COLLIDEALM#", StringComparison.OrdinalIgnoreCase))
                CollisionAlarm.ParseResponse(deviceResponse);
            else if (queryCommand.Contains("ACCALM#", StringComparison.OrdinalIgnoreCase))
                AccChangeAlarm.ParseResponse(deviceResponse);
            else if (queryCommand.Contains("IDLEALM#", StringComparison.OrdinalIgnoreCase))
                EngineIdleAlarm.ParseResponse(deviceResponse);
            else if (queryCommand.Contains("VEHALM#", StringComparison.OrdinalIgnoreCase))
                EngineOnOffAlarm.ParseResponse(deviceResponse);
            else if (queryCommand.Contains("POWERONALM#", StringComparison.OrdinalIgnoreCase))
                ExternalPowerAlarm.ParseResponse(deviceResponse);
            else if (queryCommand.Contains("NSPEEDALM#", StringComparison.OrdinalIgnoreCase))
                NormalizedSpeedAlarm.ParseResponse(deviceResponse);
        }
    }
}
