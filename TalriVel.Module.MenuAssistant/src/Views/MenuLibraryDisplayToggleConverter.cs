using System.Globalization;
using System.Windows.Data;
using TalriVel.UI.Controls;

namespace TalriVel.Module.MenuAssistant.Views;

/// <summary>
/// Builds the CommandParameter of the library group display toggles: values[0] is the group
/// (the toggle's DataContext), values[1] the toggle's IsChecked.
/// </summary>
public sealed class MenuLibraryDisplayToggleConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object? parameter, CultureInfo culture) =>
        new MenuLibraryDisplayToggleRequest(values.Length > 0 ? values[0] : null, values.Length > 1 && values[1] is true);

    public object[] ConvertBack(object value, Type[] targetTypes, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
