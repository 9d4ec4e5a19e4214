/*
 * Shows an element only when a bound string has visible text, with an option to invert.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace EnigmaSuite.Converters;

public class StringNullOrEmptyToVisibilityConverter : IValueConverter
{
    public bool Invert { get; set; }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Whitespace-only strings and non-string values count as empty, so "  " or an int
        // collapses the element unless Invert is set.
        bool isNullOrEmpty = string.IsNullOrWhiteSpace(value as string);
        if (Invert) isNullOrEmpty = !isNullOrEmpty;
        return isNullOrEmpty ? Visibility.Collapsed : Visibility.Visible;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
