/*
 * Turns a bound value into visibility the inverse way, collapsing the element for true and showing
 * it otherwise.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace DataDownloader.Converters;

/// <summary>
/// Inverse boolean to visibility converter.
/// </summary>
public sealed class InverseBooleanToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Null or a non-boolean value also counts as not true, so it shows the element.
        return value is true ? Visibility.Collapsed : Visibility.Visible;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
