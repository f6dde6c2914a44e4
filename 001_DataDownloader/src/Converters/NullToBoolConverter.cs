using System.Globalization;
using System.Windows.Data;

namespace DataDownloader.Converters;

/// <summary>
/// Converts a value to true when it is not null, and to false otherwise.
/// </summary>
public class NullToBoolConverter : IValueConverter
{
    /// <summary>
    /// Any non-null value, including an empty string or zero, gives true.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is not null;
    }

    /// <summary>
    /// One-way; a bool cannot be turned back into the value.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
