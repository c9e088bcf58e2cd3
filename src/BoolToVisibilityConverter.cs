using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace WelleNia
{
    /// <summary>
    /// Maps a bool to a visibility; the parameter, a BoolToVisibilityType, defaults to Regular.
    /// </summary>
    public class BoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            bool reverse = parameter is BoolToVisibilityType type && type == BoolToVisibilityType.Reverse;
            return (bool)value != reverse ? Visibility.Visible : Visibility.Hidden;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
