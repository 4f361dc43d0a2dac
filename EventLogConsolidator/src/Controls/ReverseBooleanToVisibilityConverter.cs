/*
 * Converts a bool to Visible or Collapsed: true gives Visible and anything that is not a bool
 * counts as false. A ConverterParameter parsed as "True" inverts the result, so true with "True"
 * gives Collapsed. ConvertBack maps Visible to true and everything else to false, with the same
 * inversion. A parameter that bool.Parse cannot read throws.
 */
using System;
using System.Windows.Data;
using System.Windows;

namespace EventLogConsolidator.Controls
{

    /// <summary>
    /// Without a parameter the mapping is direct, not reversed, despite the class name.
    /// </summary>
    public sealed class ReverseBooleanToVisibilityConverter : IValueConverter
    {
        #region Methods

        public object Convert(object value, Type targetType, 
            object parameter, System.Globalization.CultureInfo culture)
        {
            var result = false;

            if (value is bool) { result = (bool)value; }			
            else if (value is bool?) 
	        { 
	            var tmp = (bool?)value; 
	            result = tmp.HasValue ? tmp.Value : false; 
	        }

            if (parameter != null)
	        { if (bool.Parse((string)parameter)) { result = !result; } }

            if (result) { return Visibility.Visible; }			
            else { return Visibility.Collapsed; }
        }

        public object ConvertBack(object value, Type targetType, 
            object parameter, System.Globalization.CultureInfo culture)
        {
            var result = (value is Visibility) && 
                (Visibility)value == Visibility.Visible;
            
            if (parameter != null)
	        { if (bool.Parse(parameter.ToString())) { result = !result; } }

            return result;
        }

        #endregion
    }
}
