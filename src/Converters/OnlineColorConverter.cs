/*
 * Turns a bool into one of two solid brushes; binding back is not supported.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace EnigmaSuite.Converters;

public class OnlineColorConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only true picks the first colour; false, null and non-bool values get the second. A new
        // brush is made on every call.
        bool b = value is bool flag && flag;
        return new SolidColorBrush(b ? Color.FromRgb(34, 197, 94) : Color.FromRgb(239, 68, 68));
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
