using System.Globalization;
using System.Text;

namespace IxveTec.Common;

/// <summary>
///     The <c>csv</c> writer's CRLF line terminator and quoting: a field is wrapped in double quotes
///     only when it holds a comma, a quote or a line break, and an embedded double quote is doubled.
/// </summary>
public static class PythonCsv
{
    /// <summary>The line terminator of every row.</summary>
    public const string LineTerminator = "\r\n";

    /// <summary>Makes one CRLF terminated row from its fields.</summary>
    /// <param name="fields">The row's fields, in column order.</param>
    /// <returns>The quoted row.</returns>
    public static string Row(params string[] fields)
    {
        var builder = new StringBuilder();
        for (var i = 0; i < fields.Length; i++)
        {
            if (i > 0)
            {
                builder.Append(',');
            }

            builder.Append(Quote(fields[i]));
        }

        // Every row ends in CRLF, the last one included.
        builder.Append(LineTerminator);
        return builder.ToString();
    }

    /// <summary>Makes the invariant spelling of an integer column, an epoch second, a quantity or a count.</summary>
    /// <param name="value">The value.</param>
    /// <returns>The spelling.</returns>
    public static string Number(long value)
    {
        return value.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Quotes a field only when it holds a comma, a quote or a line break.</summary>
    /// <param name="field">The field; <c>null</c> as the empty field.</param>
    /// <returns>The field, quoted where its content needs it.</returns>
    private static string Quote(string? field)
    {
        field ??= string.Empty;
        // A carriage return alone also forces quotes, so a bare CR never breaks a row.
        if (field.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0)
        {
            return field;
        }

        // Doubling is ordinal, so a"b becomes "a""b".
        return "\"" + field.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    }
}
