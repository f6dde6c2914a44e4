/*
 * Formats bytes as hex-dump text. Render builds a standalone block with a four-digit hex offset on
 * each row, and Rows builds labelled capture lines. Both share Hex and Ascii and pad the hex
 * column to 48 characters, so the ASCII gutter lines up even on a short last row.
 */
using System.Globalization;
using System.Text;

namespace SeldaLin.Output;

public static class HexDump
{
    public const int BytesPerRow = 16;

    /// <summary>
    /// Offset, hex bytes and ASCII gutter. The gutter shows non-printable bytes as '.', and every
    /// row is padded for a uniform block.
    /// </summary>
    public static string Render(ReadOnlySpan<byte> bytes)
    {
        var block = new StringBuilder();
        for (int offset = 0; offset < bytes.Length; offset += BytesPerRow)
        {
            // The last row takes what remains, so 20 bytes give one row of 16 and one of 4; empty
            // input yields no rows.
            var row = bytes.Slice(offset, Math.Min(BytesPerRow, bytes.Length - offset));
            block.Append(offset.ToString("X4", CultureInfo.InvariantCulture)).Append("  ");
            // Each byte takes three characters, so 16 × 3 = 48; a 4-byte row's 11 hex characters
            // get 37 spaces of padding.
            block.Append(Hex(row).PadRight(BytesPerRow * 3));
            block.Append(" |").Append(Ascii(row)).Append('|');
            block.Append('\n');
        }

        return block.ToString();
    }

    /// <summary>
    /// One capture row per 16 bytes: "&lt;label&gt;  &lt;tag&gt;   &lt;hex&gt; |&lt;ascii&gt;|", the label
    /// shown on the first row only.
    /// </summary>
    public static IEnumerable<string> Rows(ReadOnlySpan<byte> bytes, string label, string tag)
    {
        var rows = new List<string>();
        // Rows after the first start with spaces as wide as the label, so their tags line up under
        // the first row's tag.
        var pad = new string(' ', label.Length);

        for (int offset = 0; offset < bytes.Length; offset += BytesPerRow)
        {
            var row = bytes.Slice(offset, Math.Min(BytesPerRow, bytes.Length - offset));
            var line = new StringBuilder();
            line.Append(offset == 0 ? label : pad);
            line.Append("  ").Append(tag).Append("   ");
            line.Append(Hex(row).PadRight(BytesPerRow * 3));
            line.Append(" |").Append(Ascii(row)).Append('|');
            rows.Add(line.ToString());
        }

        return rows;
    }

    public static string Hex(ReadOnlySpan<byte> bytes)
    {
        var builder = new StringBuilder(bytes.Length * 3);
        foreach (var b in bytes)
        {
            if (builder.Length > 0)
            {
                builder.Append(' ');
            }

            builder.Append(b.ToString("X2", CultureInfo.InvariantCulture));
        }

        return builder.ToString();
    }

    public static string Ascii(ReadOnlySpan<byte> bytes)
    {
        var builder = new StringBuilder(bytes.Length);
        foreach (var b in bytes)
        {
            // Only printable ASCII 32 to 126 appears as itself, so tabs, line breaks and bytes
            // above 126 cannot break the gutter.
            builder.Append(b is >= 32 and < 127 ? (char)b : '.');
        }

        return builder.ToString();
    }
}
