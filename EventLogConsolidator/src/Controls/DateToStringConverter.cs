/*
 * Turns a DateTime into display text for bindings, shows a fixed message for unset dates, and
 * parses text back into a date.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace EventLogConsolidator.Controls
{
    public class DateToStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var date = (DateTime)value;
            // Both DateTime.MinValue and the local time of file time 0 (the 1601 epoch) count as a
            // date that was never set.
            if (date == DateTime.MinValue || date == DateTime.FromFileTime(0))
                return "Never logged in";
            return date.ToString(CultureInfo.CurrentCulture);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            DateTime convertedDate;
            // Null or unparsable input leaves convertedDate at its default, so MinValue is
            // returned, which displays as the never-logged-in text.
            DateTime.TryParse(value as string, out convertedDate);
            return convertedDate;
        }
    }       
}
