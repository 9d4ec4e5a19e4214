/*
 * Turns a bool into Visible or Collapsed for WPF bindings, optionally inverted.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace EnigmaSuite.Converters;

public class BooleanToVisibilityConverter : IValueConverter
{
    public bool Invert { get; set; }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Null or non-bool values count as false, so they collapse unless Invert is set.
        bool b = value is bool flag && flag;
        if (Invert) b = !b;
        return b ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Visible maps to true; Hidden and Collapsed map to false.
        return value is Visibility v && v == Visibility.Visible;
    }
}
