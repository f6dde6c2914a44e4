using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace IxveTec.Selmetra166x;

/// <summary>
///     The raw JSON value of one decoded 166x result, sum typed: an integer-shaped result is an
///     integer, a decoded real is a number and everything else is a text, so a whole decoded real stays a real even where its
///     value has no fractional part.
/// </summary>
[JsonConverter(typeof(Selmetra166xResultValueJsonConverter))]
public sealed class Selmetra166xResultValue
{
    /// <summary>
    /// Only the field matching Kind holds meaning; the other two stay at their defaults.
    /// </summary>
    private readonly long _integer;
    private readonly double _real;
    private readonly string? _text;

    private Selmetra166xResultValue(Selmetra166xResultValueKind kind, long integer, double real, string? text)
    {
        Kind = kind;
        _integer = integer;
        _real = real;
        _text = text;
    }

    /// <summary>The JSON value kind.</summary>
    public Selmetra166xResultValueKind Kind { get; }

    /// <summary>
    ///     The integer-shaped value; defined only when <see cref="Kind" /> is
    ///     <see cref="Selmetra166xResultValueKind.Integer" />.
    /// </summary>
    public long Integer => _integer;

    /// <summary>
    ///     The real value; defined only when <see cref="Kind" /> is <see cref="Selmetra166xResultValueKind.Real" />.
    /// </summary>
    public double Real => _real;

    /// <summary>
    ///     The text; defined only when <see cref="Kind" /> is <see cref="Selmetra166xResultValueKind.Text" />.
    /// </summary>
    public string Text => _text!;

    /// <summary>Wraps an integer-shaped result.</summary>
    /// <param name="value">The integer.</param>
    /// <returns>The integer value.</returns>
    public static Selmetra166xResultValue FromInteger(long value)
    {
        return new Selmetra166xResultValue(Selmetra166xResultValueKind.Integer, value, 0.0, null);
    }

    /// <summary>
    ///     Wraps a decoded real; its shortest round-trip decimal is what serialises.
    /// </summary>
    /// <param name="value">The real.</param>
    /// <returns>The real value.</returns>
    public static Selmetra166xResultValue FromReal(double value)
    {
        return new Selmetra166xResultValue(Selmetra166xResultValueKind.Real, 0L, value, null);
    }

    /// <summary>Wraps a text result.</summary>
    /// <param name="value">The text; <see langword="null" /> as the empty text.</param>
    /// <returns>The text value.</returns>
    public static Selmetra166xResultValue FromText(string? value)
    {
        return new Selmetra166xResultValue(Selmetra166xResultValueKind.Text, 0L, 0.0, value ?? string.Empty);
    }

    /// <inheritdoc />
    public override string ToString()
    {
        switch (Kind)
        {
            case Selmetra166xResultValueKind.Integer:
                return _integer.ToString(CultureInfo.InvariantCulture);
            case Selmetra166xResultValueKind.Real:
                return FormatReal(_real);
            default:
                return _text!;
        }
    }

    /// <summary>
    ///     The shortest round-trip rendering of a real, with a lowercase <c>e</c> exponent marker and a
    ///     <c>.0</c> appended to a whole value.
    /// </summary>
    /// <param name="value">The real.</param>
    /// <returns>The rendering.</returns>
    internal static string FormatReal(double value)
    {
        // NaN and infinity have no JSON number form; they fall back to the invariant wording,
        // which is not a valid JSON literal.
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        var text = value.ToString("R", CultureInfo.InvariantCulture);

        // A round-trip rendering with an exponent already reads as a real, so no ".0" is added;
        // 1E+25 becomes 1e+25.
        if (text.IndexOf('E') >= 0)
        {
            return text.Replace("E", "e");
        }

        // A whole real such as 230 renders as "230"; the ".0" keeps it a real when read back, so
        // 230.0 is not taken for the integer 230.
        if (text.IndexOf('.') < 0)
        {
            text += ".0";
        }

        return text;
    }
}

/// <summary>
///     Reads a string as a text and a number as an integer where it fits and a real otherwise, and writes an
///     integer-shaped result as the integer literal and a real as its formatted rendering.
/// </summary>
internal sealed class Selmetra166xResultValueJsonConverter : JsonConverter<Selmetra166xResultValue>
{
    public override Selmetra166xResultValue Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.String:
                return Selmetra166xResultValue.FromText(reader.GetString());
            case JsonTokenType.Number:
                // A number that fits a long becomes an integer even if it was written as a real
                // with no fraction, such as 1e2; anything else, including 1.5, becomes a real.
                if (reader.TryGetInt64(out var integer))
                {
                    return Selmetra166xResultValue.FromInteger(integer);
                }

                return Selmetra166xResultValue.FromReal(reader.GetDouble());
            default:
                throw new JsonException("A 166x result value must be a number or a string.");
        }
    }

    public override void Write(
        Utf8JsonWriter writer,
        Selmetra166xResultValue value,
        JsonSerializerOptions options)
    {
        // The converter writes a null JSON value for a null wrapper instead of failing on Kind.
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        switch (value.Kind)
        {
            case Selmetra166xResultValueKind.Integer:
                writer.WriteNumberValue(value.Integer);
                break;
            case Selmetra166xResultValueKind.Real:
                // Raw writing keeps the ".0" and exponent form that WriteNumberValue would not
                // choose; validation is on, so a NaN or infinity rendering throws here.
                writer.WriteRawValue(Selmetra166xResultValue.FormatReal(value.Real), true);
                break;
            default:
                writer.WriteStringValue(value.Text);
                break;
        }
    }
}
