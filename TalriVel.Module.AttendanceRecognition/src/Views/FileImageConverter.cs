using System.Globalization;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace TalriVel.Module.AttendanceRecognition.Views;

/// <summary>
/// Reads an image file wholly into memory (BitmapCacheOption.OnLoad). Binding Image.Source to a path
/// keeps the file open, so a learning sample on show could not be deleted.
/// </summary>
public sealed class FileImageConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not string path || !File.Exists(path)) return null;
        using var stream = File.OpenRead(path);
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}
