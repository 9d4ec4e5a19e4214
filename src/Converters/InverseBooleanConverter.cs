/*
 * Negates a bool in both binding directions.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace EnigmaSuite.Converters;

public class InverseBooleanConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Null or non-bool input counts as false, so the result is true.
        return !(value is bool b && b);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return !(value is bool b && b);
    }
}
