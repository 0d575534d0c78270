/*
 * Holds the tooltip texts for the batch command view. Each property starts with an English
 * default, and the constructor then replaces each one through the localization service. The
 * default stays whenever the service has no translation for its key.
 */
using System;
using System.ComponentModel;

namespace LanmeLia.Models
{
    public class CommandBatchViewSettings : INotifyPropertyChanged
    {
        /// <summary>
        /// Treats a lookup that echoes the key back, compared without regard to case, as a missing
        /// translation. For example, if GetString("tooltip.command_batch.query") returns that same
        /// string, the fallback is returned instead.
        /// </summary>
        private static string LT(string key, string fallback)
        {
            var value = Localization.LocalizationService.Instance.GetString(key);
            return string.Equals(value, key, StringComparison.OrdinalIgnoreCase) ? fallback : value;
        }

        /// <summary>
        /// Initializers run before the constructor body, so these defaults are already set when
        /// ApplyLocalization uses them as fallbacks.
        /// </summary>
        public string BatchCommandControlTooltip { get; set; } = "Configure and send batch commands to multiple devices";
        public string BatchCommandTextboxTooltip { get; set; } = "Display the batch commands that will be sent to devices";
        public string StartScanButtonTooltip { get; set; } = "Start scanning for connected devices and sending batch commands";
        public string ResultControlTooltip { get; set; } = "View results of batch command operations";
        public string CurrentProgressTabTooltip { get; set; } = "View current progress of batch command operations";
        public string HistoryTabTooltip { get; set; } = "View history of batch command operations";
        public string QueryDateLabelTooltip { get; set; } = "Select date to query historical batch command records";
        public string QueryButtonTooltip { get; set; } = "Query historical batch command records for selected date";
        public string ExportButtonTooltip { get; set; } = "Export historical batch command records to file";
        
        public CommandBatchViewSettings()
        {
            ApplyLocalization();
        }

        /// <summary>
        /// Each current value is the fallback. Calling this again after a language change therefore
        /// keeps the last resolved text for any missing key, rather than restoring the English
        /// default.
        /// </summary>
        public void ApplyLocalization()
        {
            BatchCommandControlTooltip = LT("tooltip.command_batch.control", BatchCommandControlTooltip);
            BatchCommandTextboxTooltip = LT("tooltip.command_batch.textbox", BatchCommandTextboxTooltip);
            StartScanButtonTooltip = LT("tooltip.command_batch.start_scan", StartScanButtonTooltip);
            ResultControlTooltip = LT("tooltip.command_batch.result", ResultControlTooltip);
            CurrentProgressTabTooltip = LT("tooltip.command_batch.current_progress_tab", CurrentProgressTabTooltip);
            HistoryTabTooltip = LT("tooltip.command_batch.history_tab", HistoryTabTooltip);
            QueryDateLabelTooltip = LT("tooltip.command_batch.query_date", QueryDateLabelTooltip);
            QueryButtonTooltip = LT("tooltip.command_batch.query", QueryButtonTooltip);
            ExportButtonTooltip = LT("tooltip.command_batch.export", ExportButtonTooltip);
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Passes the given name to subscribers; with no subscribers the null-conditional call does
        /// nothing.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
