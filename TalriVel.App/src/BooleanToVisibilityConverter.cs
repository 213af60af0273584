/*
 * Maps a binding value to Visibility for one-way bindings; converting back is not supported and
 * throws.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace TalriVel.App;

public sealed class BooleanToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only a boxed true gives Visible; false, null and non-bool values all collapse the
        // element.
        return value is true ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(
        object value,
        Type targetType,
        object parameter,
        CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
