/*
 * Enums for device settings. Description attributes carry display labels that differ from the
 * member names. Most enums pin explicit numeric values, so renaming or reordering their members
 * keeps those numbers.
 */
using System.ComponentModel;

namespace LanmeLia.Models
{
    public enum TimeZoneEastWest
    {
        /// <summary>
        /// The values are the character codes of 'E' and 'W'. Casting a member to char yields that
        /// letter directly.
        /// </summary>
        East = 'E',
        West = 'W'
    }
    public enum AdaptiveSwitchState
    {
        [Description("Disable")] Off = 0,
        [Description("Enable")] On = 1
    }
    /// <summary>
    /// No explicit values are set, so Tcp is 0 and Udp is 1 by declaration order.
    /// </summary>
    public enum GprsProtocol
    {
        Tcp,
        Udp
    }
    public enum AlarmUploadMethod
    {
        [Description("Only GPRS")] GprsOnly = 0,
        [Description("SMS + GPRS")] SmsAndGprs = 1,
        [Description("GPRS + SMS + CALL")] All = 2,
        [Description("GPRS + CALL")] CallAndGprs = 3
    }
    public enum SmsResponseMode
    {
        [Description("Always Respond")] AlwaysRespond = 0,
        [Description("Respond to Center Only")] RespondToCenterOnly = 1
    }
    public enum SmsFormat
    {
        [Description("ASCII")] Ascii = 0,
        [Description("Hex")] Hex = 1
    }
    public enum SmsLoggingState
    {
        [Description("Disable")] Disabled = 0,
        [Description("Enable")] Enabled = 1
    }
    public enum StaticNavigationSource
    {
        [Description("Movement Source")] Movement = 0,
        [Description("Ignition Source")] Ignition = 1
    }
    public enum GnssSource
    {
        [Description("GPS")] Gps = 0,
        [Description("BeiDou")] BeiDou = 1,
        [Description("GLONASS")] Glonass = 2,
        [Description("Galileo")] Galileo = 3
    }
    public enum RelayState
    {
        PowerOn_FuelRestore = 0,
        PowerOff_FuelCut = 1
    }
}
