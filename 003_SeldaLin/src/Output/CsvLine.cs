/*
 * Builds one comma-separated record from a sequence of fields: fields are joined by commas, each
 * is quoted only when it holds a comma, quote, CR or LF, and the line always ends with the LF
 * terminator, so records can be concatenated directly.
 */
using System.Text;

namespace SeldaLin.Output;

public static class CsvLine
{
    /// <summary>Records end with LF.</summary>
    public const string RecordTerminator = "\n";

    public static string Format(IEnumerable<string> fields)
    {
        ArgumentNullException.ThrowIfNull(fields);

        var line = new StringBuilder();
        // The flag puts a comma before every field except the first, so an empty sequence yields
        // just the terminator.
        bool first = true;
        foreach (var field in fields)
        {
            if (!first)
            {
                line.Append(',');
            }

            first = false;
            AppendField(line, field ?? string.Empty);
        }

        line.Append(RecordTerminator);
        return line.ToString();
    }

    /// <summary>RFC 4180: a field containing a comma, quote or newline must be quoted.</summary>
    private static void AppendField(StringBuilder line, string field)
    {
        if (field.IndexOfAny([',', '"', '\r', '\n']) < 0)
        {
            line.Append(field);
            return;
        }

        line.Append('"');
        foreach (var ch in field)
        {
            // A quote inside a quoted field is doubled, so a"b is written as "a""b".
            if (ch == '"')
            {
                line.Append('"');
            }

            line.Append(ch);
        }

        line.Append('"');
    }
}
