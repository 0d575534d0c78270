/*
 * Converts between the location mode's enabled GNSS source list and the check state of the one
 * source given as the converter parameter. Convert reports whether that source is in the list,
 * while ConvertBack edits the list held by the shared AppRootSettings instance, writes it back and
 * returns it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Data;

namespace LanmeLia.Models
{
    #region Device Config Converters

    /// <summary>
    /// Converts between the enabled GNSS source list and a per-source check state
    /// </summary>
    public class ListEnumToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is List<GnssSource> enabledList && parameter is GnssSource gnss)
            {
                return enabledList.Contains(gnss);
            }

            // A null list, or a parameter that is not a GnssSource, reads as unchecked.
            return false;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is bool enabled && parameter is GnssSource gnss)
            {
                var settings = AppRootSettings.Instance.DataAcqView.LocationMode;
                // A copy is edited and then assigned, so the property setter runs and raises its
                // change notification.
                var enabledSources = new List<GnssSource>(settings.EnabledGnssSources);

                if (enabled && !enabledSources.Contains(gnss))
                {
                    enabledSources.Add(gnss);
                }
                else if (!enabled && enabledSources.Contains(gnss))
                {
                    enabledSources.Remove(gnss);
                }

                // An empty result falls back to GPS alone, as the PARAM parser does; unchecking
                // GPS when it is the only source leaves [Gps].
                settings.EnabledGnssSources = enabledSources.Any() ? enabledSources : new List<GnssSource> { GnssSource.Gps };

                return settings.EnabledGnssSources;
            }

            return Binding.DoNothing;
        }
    }

    #endregion
}
