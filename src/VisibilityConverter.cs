/*
 * Maps a bool to Visible or Collapsed for WPF bindings, swapping the two when Inverted is set; it
 * converts one way only.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace CrashReporter
{
    public class VisibilityConverter : IValueConverter
    {
        public bool Inverted { get; set; }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The cast throws on null or non-bool input.
            if ((bool)value)
                return Inverted ? Visibility.Collapsed : Visibility.Visible;
            return Inverted ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }    
}
