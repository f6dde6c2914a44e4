using System.ComponentModel;
using System.Reflection;

namespace DataDownloader.Utilities;

/// <summary>The text people are shown for an enum member.</summary>
public static class EnumDescriptionHelper
{
    /// <summary>The member's <see cref="DescriptionAttribute"/> text, or its name when it has none.</summary>
    public static string GetDescription(Enum value)
    {
        ArgumentNullException.ThrowIfNull(value);
        var name = value.ToString();
        return value.GetType().GetField(name)?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? name;
    }
}
