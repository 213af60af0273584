using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace TalriVel.Module.MenuAssistant.Views;

/// <summary>
/// true → Collapsed, false → Visible: shows the alternative of a bool-driven panel.
/// </summary>
public sealed class MenuAssistantInverseVisibilityConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is true ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
