using System.Globalization;
using System.Windows.Data;
using DataDownloader.Utilities;

namespace DataDownloader.Converters;

/// <summary>
/// Shows an enum setting as its description instead of its bare member name; any other value is
/// shown as its text.
/// </summary>
public class EnumDescriptionConverter : IValueConverter
{
    /// <summary>
    /// Only enums are described; null becomes an empty string so the binding always gets text.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value switch
        {
            Enum member => EnumDescriptionHelper.GetDescription(member),
            _ => value?.ToString() ?? string.Empty
        };
    }

    /// <summary>
    /// Display only; the description is never parsed back into a value.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
