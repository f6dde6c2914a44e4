using System.Globalization;

namespace IxveTec.Selmetra166x;

/// <summary>The JSON kind of a <see cref="Selmetra166xResultValue" />.</summary>
public enum Selmetra166xResultValueKind
{
    /// <summary>An integer-shaped result.</summary>
    Integer,

    /// <summary>A decoded real.</summary>
    Real,

    /// <summary>Any other result.</summary>
    Text,
}

/// <summary>
///     Scales a stored value by its scale byte, the number of decimal places: an unscaled RCD result (whole
///     milliseconds or milliamps) is integer-shaped, every other result is a real.
/// </summary>
internal static class Selmetra166xResultScaling
{
    /// <summary>Scales one raw value.</summary>
    /// <param name="raw">The stored value.</param>
    /// <param name="scale">The scale byte: how many of the raw value's digits are decimals.</param>
    /// <param name="rcd">Whether the value belongs to an RCD step.</param>
    /// <returns>The integer or real result; for example 2301 at scale 1 is 230.1.</returns>
    public static Selmetra166xResultValue Apply(long raw, byte scale, bool rcd)
    {
        if (rcd && scale == 0)
        {
            return Selmetra166xResultValue.FromInteger(raw);
        }

        return Selmetra166xResultValue.FromReal(raw / Math.Pow(10, scale));
    }
}

/// <summary>Names the set bits of a flag byte.</summary>
internal static class Selmetra166xResultFlags
{
    /// <summary>Reads the flags that a hex value sets.</summary>
    /// <param name="hex">The value as hex.</param>
    /// <param name="flags">The <c>name, bit value</c> flags.</param>
    /// <returns>The names whose bit is set, in the order given; empty when the hex does not parse.</returns>
    public static List<string> Decode(string hex, (string Name, int Bit)[] flags)
    {
        var set = new List<string>();
        if (!int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value))
        {
            return set;
        }

        foreach (var (name, bit) in flags)
        {
            if ((value & bit) != 0)
            {
                set.Add(name);
            }
        }

        return set;
    }
}
