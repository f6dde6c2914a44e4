namespace IxveTec.Common;

/// <summary>
///     A non-scientific, culture neutral rendering of a decoded floating point value: an ordinary decimal
///     string that carries no exponent marker and no culture decimal symbol, for the viewer that only reads plain decimals.
///     A value whose round-trip rendering has an exponent is expanded to the plain spelling rather than clamped.
/// </summary>
public static class PlainNumber
{
    /// <summary>Formats a decoded single as its shortest round-trip decimal, expanded to plain notation.</summary>
    /// <param name="value">The decoded value.</param>
    /// <returns>An ordinary decimal string, for example <c>"230"</c>, <c>"0.003942076"</c> or <c>"1E+25"</c> as <c>"10000000000000000000000000"</c>.</returns>
    public static string Format(float value)
    {
        if (float.IsNaN(value) || float.IsInfinity(value))
        {
            // Not representable as a plain number; the invariant wording, sign included.
            return value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        return Expand(value.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>Formats a decoded double as its shortest round-trip decimal, expanded to plain notation.</summary>
    /// <param name="value">The decoded value.</param>
    /// <returns>An ordinary decimal string, for example <c>"230"</c>, <c>"0.003942076"</c> or <c>"-1E-05"</c> as <c>"-0.00001"</c>.</returns>
    public static string Format(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            // Not representable as a plain number; the invariant wording, sign included.
            return value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        return Expand(value.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>
    ///     Expands a shortest round-trip decimal rendering to plain notation by moving its decimal point,
    ///     keeping every digit.
    /// </summary>
    /// <param name="text">An invariant shortest round-trip rendering of a finite decoded value.</param>
    /// <returns>The plain notation, with no exponent.</returns>
    private static string Expand(string text)
    {
        // The rendering is digits[.digits]E±exp or digits[.digits], so it always parses and never overflows.
        var marker = text.IndexOf('E');
        if (marker < 0)
        {
            return text;
        }

        var exponent = int.Parse(
            text.Substring(marker + 1),
            System.Globalization.CultureInfo.InvariantCulture);
        var significand = text.Substring(0, marker);
        var sign = string.Empty;
        // The sign is removed before moving the point and added again afterwards; a leading "+" is
        // dropped.
        if (significand.Length > 0)
        {
            var lead = significand[0];
            if (lead == '-' || lead == '+')
            {
                if (lead == '-')
                {
                    sign = "-";
                }

                significand = significand.Substring(1);
            }
        }

        var point = significand.IndexOf('.');

        // The digits without their decimal point, and how many precede that point once the exponent is applied.
        var digits = point < 0 ? significand : significand.Remove(point, 1);
        // For example "1.5E-05" has digits 15 and point 1 + -5 = -4, so four zeros follow "0." and
        // the result is 0.000015.
        var decimalPoint = (point < 0 ? significand.Length : point) + exponent;

        if (decimalPoint <= 0)
        {
            // Below one: a leading zero, the zeros between the point and the first digit, then the digits.
            return sign + "0." + new string('0', -decimalPoint) + digits;
        }

        // For example "1E+25" gives digits 1 and point 26... more exactly 1 + 25 = 26 in position
        // terms, which pads to 1 followed by 25 zeros.
        if (decimalPoint >= digits.Length)
        {
            // An integer: the digits, zero-padded up to the decimal point.
            return sign + digits + new string('0', decimalPoint - digits.Length);
        }

        // For example "1.2345E+02" gives point 3 and so 123.45.
        return sign + digits.Substring(0, decimalPoint) + "." + digits.Substring(decimalPoint);
    }
}
