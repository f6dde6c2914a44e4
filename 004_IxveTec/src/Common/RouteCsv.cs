using System.Text;

namespace IxveTec.Common;

/// <summary>
///     It is <c>csv.writer</c> with <c>lineterminator="\n"</c>: a field is quoted only when it holds a comma,
///     a quote or a line break, the quoted content doubling any embedded quote, and a record ends in a line feed.
/// </summary>
internal static class RouteCsv
{
    /// <summary>The record terminator, a line feed whatever the platform.</summary>
    public const string RecordTerminator = "\n";

    /// <summary>Formats one record the way the parser's CSV writer writes it.</summary>
    /// <param name="fields">The fields, in column order.</param>
    /// <returns>The record, ending in a line feed.</returns>
    public static string Format(IEnumerable<string?> fields)
    {
        var line = new StringBuilder();
        var first = true;
        foreach (var field in fields)
        {
            if (!first)
            {
                line.Append(',');
            }

            first = false;
            // A null field is written as an empty field, so column count is kept.
            AppendField(line, field ?? string.Empty);
        }

        // Records end in LF only, unlike PythonCsv's CRLF, so the two writers' outputs differ even
        // for the same fields.
        line.Append(RecordTerminator);
        return line.ToString();
    }

    /// <summary>Appends one field, quoted only when it holds a comma, a quote or a line break.</summary>
    /// <param name="line">The record being built.</param>
    /// <param name="field">The field.</param>
    private static void AppendField(StringBuilder line, string field)
    {
        if (field.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0)
        {
            // Nothing needs quoting.
            line.Append(field);
            return;
        }

        line.Append('"');
        foreach (var c in field)
        {
            // Each embedded quote is written twice.
            if (c == '"')
            {
                line.Append('"');
            }

            line.Append(c);
        }

        line.Append('"');
    }
}
