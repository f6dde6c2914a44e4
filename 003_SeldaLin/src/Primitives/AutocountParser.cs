/*
 * Turns a reply's raw autocount field into a positive count, choosing the binary or hex-text
 * reader by the Autocount variant. Each reader checks the field length against the spec. A decoded
 * zero becomes ProtoException.NoData rather than a count.
 */
using System.Globalization;
using System.Text;
using SeldaLin.Engine;

namespace SeldaLin.Primitives;

/// <summary>Parses autocounts: the initial count of expected data bytes.</summary>
public static class AutocountParser
{
    /// <summary>
    /// A parsed (non-zero) autocount, or <see cref="ProtoException.NoData"/>.
    /// Uses the same byte-order convention as the checksum.
    /// </summary>
    public static int Parse(Autocount spec, ByteOrder byteOrder, ReadOnlySpan<byte> raw) => spec switch
    {
        Autocount.Binary b => Binary(b, byteOrder, raw),
        Autocount.HexNibble h => HexNibble(h, raw),
        _ => throw ProtoException.BadAutocount("parse called for Autocount.NoAutocount"),
    };

    private static bool IsHexDigit(byte b) => b is (>= (byte)'0' and <= (byte)'9') or (>= (byte)'a' and <= (byte)'f') or (>= (byte)'A' and <= (byte)'F');

    private static int Binary(Autocount.Binary spec, ByteOrder byteOrder, ReadOnlySpan<byte> raw)
    {
        if (spec.Size is not (1 or 2 or 4) || raw.Length != spec.Size)
            throw ProtoException.BadAutocount($"binary autocount size {spec.Size}, got {raw.Length} bytes");
        // With ByteOrder.Reverse each byte pair is swapped before the little-endian read, so bytes
        // 01 02 give 0x0102 = 258 instead of 0x0201 = 513.
        uint value = Checksums.LittleEndianValue(raw, byteOrder is ByteOrder.Reverse);
        if (value == 0) throw ProtoException.NoData();
        return (int)value;
    }

    private static int HexNibble(Autocount.HexNibble spec, ReadOnlySpan<byte> raw)
    {
        if (raw.Length != spec.Size)
            throw ProtoException.BadAutocount($"hex autocount size {spec.Size}, got {raw.Length} bytes");
        // Only the leading run of hex digits is parsed and later bytes are ignored, so "1A " with
        // size 3 gives 26.
        int end = 0;
        while (end < raw.Length && IsHexDigit(raw[end])) end++;
        if (end == 0)
            throw ProtoException.BadAutocount(
                "hex autocount is not hex: \"" + Encoding.ASCII.GetString(raw) + "\"");
        string text = Encoding.ASCII.GetString(raw[..end]);
        // A run that does not fit an Int32, such as nine digits, fails here.
        if (!int.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int value))
            throw ProtoException.BadAutocount($"\"{text}\" is not a hex number");
        if (value == 0) throw ProtoException.NoData();
        return value;
    }
}
