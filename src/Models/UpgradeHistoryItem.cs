/*
 * Plain data for one firmware upgrade record: the device IMEI, the two ports used, when it
 * happened, the result, the old and new versions, and free text. Strings default to empty rather
 * than null, and UpgradeTime defaults to DateTime.MinValue. No change notification is raised.
 */
using System;

namespace LanmeLia.Models
{
    /// <summary>
    /// One firmware upgrade, a row of SQLiteHelper's UpgradeHistory table.
    /// </summary>
    public class UpgradeHistoryItem
    {
        public string Imei { get; set; } = string.Empty;
        public string AtPort { get; set; } = string.Empty;
        public string ReplPort { get; set; } = string.Empty;
        public DateTime UpgradeTime { get; set; }
        public string Result { get; set; } = string.Empty;
        public string FirmwareVersionOld { get; set; } = string.Empty;
        public string FirmwareVersionNew { get; set; } = string.Empty;
        public string Remark { get; set; } = string.Empty;
        public string Log { get; set; } = string.Empty;
    }
}
