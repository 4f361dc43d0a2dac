/*
 * Provides two converters with identical logic. Each parses the string ConverterParameter as a
 * short and returns Visible when the bound value, unboxed as int, equals it, and Collapsed
 * otherwise. For example, parameter "2" and value 2 give Visible. ConvertBack returns the
 * parameter cast to TaskProcessStatus, whatever the visibility.
 */
using System;
using System.Windows.Data;
using System.Windows;
using System.Windows.Controls;

namespace EventLogConsolidator.Controls
{
    public class StatusToVisibleConverter : IValueConverter
    {

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A missing or non-numeric parameter makes short.Parse throw.
            short typeRequested = short.Parse((string)parameter);
            if ((int)value == typeRequested)
            {
                return Visibility.Visible;
            }
            return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            Visibility visibleType = (Visibility)value;
            short typeRequested = short.Parse((string)parameter);
            // The result depends only on the parameter.
            return (TaskProcessStatus)typeRequested;
        }

    }

    public class StatusToBackgroundConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Despite the class name, this returns a Visibility exactly like
            // StatusToVisibleConverter.
            short typeRequested = short.Parse((string)parameter);
            if ((int)value == typeRequested)
            {
                return Visibility.Visible;
            }
            return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            Visibility visibleType = (Visibility)value;
            short typeRequested = short.Parse((string)parameter);
            return (TaskProcessStatus)typeRequested;
        }
    }

    
}
