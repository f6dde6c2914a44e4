using System.Globalization;
using System.Text;

namespace IxveTec.Common;

/// <summary>
///     A float's <c>repr</c>: the shortest decimal digits that read back as the same double, in fixed notation
///     inside Python's exponent window and in scientific notation with a signed, at least two digit exponent outside it.
/// </summary>
public static class PythonNumber
{
    /// <summary>The decimal point position above which the fixed notation gives way to the scientific one.</summary>
    private const int UpperFixedLimit = 16;

    /// <summary>The decimal point position at and below which a value, one below a ten-thousandth, is scientific.</summary>
    private const int LowerFixedLimit = -4;

    /// <summary>Formats a double as Python's <c>repr</c>.</summary>
    /// <param name="value">The value.</param>
    /// <returns>The spelling.</returns>
    public static string Format(double value)
    {
        if (double.IsNaN(value))
        {
            return "nan";
        }

        if (double.IsPositiveInfinity(value))
        {
            return "inf";
        }

        if (double.IsNegativeInfinity(value))
        {
            return "-inf";
        }

        // "R" is the shortest round trip spelling; zero prints as "0".
        var text = value.ToString("R", CultureInfo.InvariantCulture);
        // The sign is taken off before Split, which expects unsigned text, and put back
        // afterwards; -0.0 keeps its "-".
        var negative = text.StartsWith("-", StringComparison.Ordinal);
        if (negative)
        {
            text = text.Substring(1);
        }

        Split(text, out var digits, out var decpt);

        // The adaptive notation: the fixed notation inside the window, the scientific notation outside it.
        var spelled = decpt is <= LowerFixedLimit or > UpperFixedLimit
            ? Scientific(digits, decpt)
            : Fixed(digits, decpt);
        return negative ? "-" + spelled : spelled;
    }

    /// <summary>
    ///     Splits an unsigned shortest round trip decimal, a digits[.digits] or digits[.digits]E±exponent
    ///     rendering, into the digits with no leading or trailing zero or point and the decimal point's position among them,
    ///     so 0.5 is 5 with decpt zero and a hundred is 1 with decpt three, and zero is 0 with decpt one.
    /// </summary>
    /// <param name="round">The rendering.</param>
    /// <param name="digits">The digits.</param>
    /// <param name="decpt">The decimal point position.</param>
    private static void Split(string round, out string digits, out int decpt)
    {
        var marker = round.IndexOf('E');
        var exponent = 0;
        if (marker >= 0)
        {
            exponent = int.Parse(round.Substring(marker + 1), CultureInfo.InvariantCulture);
            round = round.Substring(0, marker);
        }

        var point = round.IndexOf('.');
        var integer = point < 0 ? round : round.Substring(0, point);
        var fraction = point < 0 ? string.Empty : round.Substring(point + 1);
        digits = integer + fraction;
        // The point position counts integer digits plus the exponent; for example "1.5E-05" gives
        // digits 15 and decpt 1 + -5 = -4.
        decpt = integer.Length + exponent;

        // Leading zeros are void; what remains is the shortest digit sequence.
        var lead = 0;
        while (lead < digits.Length && digits[lead] == '0')
        {
            lead++;
        }

        digits = digits.Substring(lead);
        // Each leading zero removed moves the point one place left: "0.05" gives "005" and decpt
        // 1, then "5" and decpt -1.
        decpt -= lead;
        digits = digits.TrimEnd('0');
        if (digits.Length == 0)
        {
            // Zero: the digits "0" with decpt one.
            digits = "0";
            decpt = 1;
        }
    }

    /// <summary>The scientific notation: one digit, then the remaining digits after a point, then a sign and a two or more digit exponent.</summary>
    private static string Scientific(string digits, int decpt)
    {
        var builder = new StringBuilder();
        builder.Append(digits[0]);
        if (digits.Length > 1)
        {
            builder.Append('.');
            builder.Append(digits, 1, digits.Length - 1);
        }

        // decpt counts digits before the point, so the exponent is one less; digits 15 with decpt
        // -4 gives 1.5e-05.
        var exponent = decpt - 1;
        builder.Append('e');
        builder.Append(exponent < 0 ? '-' : '+');
        // The "00" format pads to two digits but never cuts longer ones, so 300 stays e+300.
        builder.Append(Math.Abs(exponent).ToString("00", CultureInfo.InvariantCulture));
        return builder.ToString();
    }

    /// <summary>The fixed notation: the digits with the decimal point placed by decpt, the gap zero-padded.</summary>
    private static string Fixed(string digits, int decpt)
    {
        if (decpt <= 0)
        {
            // Digits wholly below one: the zeros between the point and the first digit, then the digits.
            return "0." + new string('0', -decpt) + digits;
        }

        // A whole value gets ".0": digits 1 with decpt 3 gives 100.0.
        if (decpt >= digits.Length)
        {
            // Digits wholly above one, or none after the point: the digits, zero-padded up to the point and a point zero.
            return digits + new string('0', decpt - digits.Length) + ".0";
        }

        // The point inside the digits.
        return digits.Substring(0, decpt) + "." + digits.Substring(decpt);
    }
}
