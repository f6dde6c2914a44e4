using SeldaLin;

namespace SeldaLin.Primitives;

/// <summary>
/// A little-endian integer field inside a binary record. A <paramref name="Mask"/>
/// of <c>0xFFFF</c> means the whole little-endian value; a narrower mask picks
/// its set bits, shifted down to the mask's lowest set bit.
/// </summary>
public readonly record struct BinaryField(int Start, int Size, ushort Mask = 0xFFFF)
{
    private const ushort WholeField = 0xFFFF;

    /// <summary>
    /// Unsigned value of a binary field. Masked fields of up to two bytes are
    /// masked and shifted down to the mask's lowest set bit.
    /// </summary>
    public uint ReadUnsigned(ReadOnlySpan<byte> record)
    {
        uint value = Raw(record);
        // Masks apply only to fields of one or two bytes; wider fields return the whole raw value.
        if (Size >= 3 || Mask == WholeField) return value;
        uint mask = Mask;
        if (mask == 0) return 0;
        value &= mask;
        // Shifts down to the mask's lowest set bit; mask 0x00F0 on value 0x1234 gives 3.
        while ((mask & 1) == 0) { mask >>= 1; value >>= 1; }
        return value;
    }

    /// <summary>
    /// Signed value of a binary field. Masked fields never sign-extend.
    /// </summary>
    public long ReadSigned(ReadOnlySpan<byte> record)
    {
        long value = ReadUnsigned(record);
        if (Mask != WholeField) return value;
        // Values above the threshold are negative; for one byte, 0xFF gives -1. Four-byte fields
        // are read through an int cast.
        long threshold = Size switch { 1 => 0x7F, 2 => 0x7FFF, 3 => 0x7FFFFF, _ => -1 };
        if (threshold < 0) return (int)value;
        return value <= threshold ? value : value - (1L << (8 * Size));
    }

    private uint Raw(ReadOnlySpan<byte> record)
    {
        uint raw = 0;
        // At most four bytes are read; the record must hold Start + take bytes or indexing throws.
        int take = Math.Min(Size, 4);
        for (int i = 0; i < take; i++) raw |= (uint)record[Start + i] << (8 * i);
        return raw;
    }
}
