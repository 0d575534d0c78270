using System;
using System.Windows;
using System.Windows.Data;

namespace LanmeLia.Models
{
    #region Static Point Config Converters

    /// <summary>
    /// Multi-value converter to determine group visibility based on device config
    /// Result determines if user sees the group
    /// </summary>
    public class DeviceGroupVisibilityConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // values[0] is the device config and values[1] is the group key. Either may be missing
            // or of the wrong type.
            var device = values != null && values.Length > 0 ? values[0] as DeviceConfig : null;
            string groupKey = values != null && values.Length > 1 ? values[1]?.ToString() : null;
            string viewKey = parameter?.ToString();

            // With no key, or with no device, view config or group config, the group stays
            // visible. Only an explicit disable hides it.
            if (string.IsNullOrWhiteSpace(groupKey) || string.IsNullOrWhiteSpace(viewKey))
                return Visibility.Visible;

            if (device == null)
                return Visibility.Visible;

            var viewConfig = device.GetViewConfig(viewKey);
            if (viewConfig == null)
                return Visibility.Visible;

            // A disabled view hides all of its groups, whatever each group's own settings say.
            if (!viewConfig.Enabled)
                return Visibility.Collapsed;

            var groupConfig = viewConfig.GetGroupBoxConfig(groupKey);
            if (groupConfig == null)
                return Visibility.Visible;

            // The group shows only when it is both enabled and visible.
            return groupConfig.Enabled && groupConfig.Visible
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        public object[] ConvertBack(
            object value,
            Type[] targetTypes,
            object parameter,
            System.Globalization.CultureInfo culture)
        {
            // Visibility is one-way only.
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Row visibility converter for number-indexed point rows (point_1..N).
    /// Parameter format: "ViewConfigKey|GroupBoxConfigKey|Index"
    /// </summary>
    public class DeviceIndexedRowVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var device = value as DeviceConfig;
            string parameterText = parameter?.ToString();
            if (string.IsNullOrWhiteSpace(parameterText))
                return Visibility.Visible;

            // Example: "data|static_point|3" splits into view "data", group "static_point" and
            // index 3.
            var segments = parameterText.Split('|');
            // A malformed parameter leaves the row visible.
            if (segments.Length != 3)
                return Visibility.Visible;

            string viewKey = segments[0];
            string groupKey = segments[1];
            if (!int.TryParse(segments[2], out int index))
                return Visibility.Visible;

            if (device == null)
                return Visibility.Visible;

            var groupConfig = device.GetViewConfig(viewKey)?.GetGroupBoxConfig(groupKey);
            // A group with no MaxNumbers shows every row.
            int? maxNumbers = groupConfig?.MaxNumbers;
            if (!maxNumbers.HasValue)
                return Visibility.Visible;

            // Indexes are 1-based. With MaxNumbers 4, rows 1-4 show and row 5 is hidden. With
            // MaxNumbers 0, every row is hidden.
            return index <= maxNumbers.Value
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        public object ConvertBack(
            object value,
            Type targetType,
            object parameter,
            System.Globalization.CultureInfo culture)
        {
            // Visibility is one-way only.
            throw new NotSupportedException();
        }
    }

    #endregion
}
