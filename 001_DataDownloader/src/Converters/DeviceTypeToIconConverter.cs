using DataDownloader.Models;
using System.Globalization;
using System.Windows.Data;

namespace DataDownloader.Converters;

/// <summary>
/// Chooses a device-image path from its <c>DeviceType</c> and its <c>IsSelected</c> state.
/// </summary>
public class DeviceTypeToIconConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // Needs the type and the selection; a missing or wrong first value leaves the target
        // unchanged.
        if (values.Length < 2 || values[0] is not DeviceType deviceType)
        {
            return Binding.DoNothing;
        }

        // Anything other than a true bool, including null or unset, shows the grey icon.
        var isSelected = values[1] is bool selected && selected;
        var colorKey = isSelected ? "yellow" : "grey";

        // The asset file names follow the enum member names.
        var iconPath = $"pack://application:,,,/Assets/Icons/{deviceType}_{colorKey}.png";

        try
        {
            return new System.Windows.Media.Imaging.BitmapImage(new Uri(iconPath, UriKind.Absolute));
        }
        catch
        {
            return Binding.DoNothing;
        }
    }

    /// <summary>
    /// One-way only; the icon is never turned back into a type.
    /// </summary>
    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
