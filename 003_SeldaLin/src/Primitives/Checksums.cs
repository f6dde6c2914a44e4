using SeldaLin.Transport;
using SeldaLin;

namespace SeldaLin.Primitives;

/// <summary>
/// Checksum primitives: the meters' additive sum, its truncation rules, a
/// table-driven CRC-16 (reflected polynomial 0x8408) and a CRC-8 (polynomial
/// 0x31). Sizes and seeds are the callers'; this is the arithmetic.
/// </summary>
public static class Checksums
{
    /// <summary>Additive checksum: each byte zero-extended, then summed with wraparound.</summary>
    public static uint Additive(uint seed, ReadOnlySpan<byte> data)
    {
        uint sum = seed;
        // uint addition wraps silently, so very long data still yields a defined sum.
        foreach (byte b in data) sum += b;
        return sum;
    }

    /// <summary>
    /// Truncates the running sum to its last <paramref name="size"/> bytes.
    /// A size of zero gives zero; other sizes leave the sum as it is.
    /// </summary>
    public static uint Truncate(uint sum, int size) =>
        size == 0 ? 0 : size >= 1 && size <= 3 ? sum & ((1u << (8 * size)) - 1) : sum;

    /// <summary>
    /// Little-endian value of a checksum or autocount field, from at most its
    /// first four bytes. With <paramref name="reverse"/>, each byte pair is
    /// swapped first.
    /// </summary>
    public static uint LittleEndianValue(ReadOnlySpan<byte> bytes, bool reverse)
    {
        // Copies the bytes so the swap does not touch the caller's buffer.
        byte[] data = bytes.ToArray();
        if (reverse && data.Length >= 2)
            for (int i = 0; i + 1 < data.Length; i += 2)
                (data[i], data[i + 1]) = (data[i + 1], data[i]);
        uint value = 0;
        int take = Math.Min(4, data.Length);
        for (int i = 0; i < take; i++) value |= (uint)data[i] << (8 * i);
        return value;
    }

    /// <summary>
    /// Hex nibbles (high nibble first) to raw bytes: two-character pairs of
    /// hex. An odd trailing character becomes the high nibble of a final
    /// byte.
    /// </summary>
    /// <exception cref="ProtoException">A character is not a hex digit.</exception>
    public static byte[] DecodeHexNibbles(ReadOnlySpan<byte> ascii)
    {
        static int Nibble(byte c) => c switch
        {
            >= (byte)'0' and <= (byte)'9' => c - '0',
            >= (byte)'A' and <= (byte)'F' => c - 'A' + 10,
            >= (byte)'a' and <= (byte)'f' => c - 'a' + 10,
            _ => throw ProtoException.Malformed($"non-hex character '{(char)c}'"),
        };
        List<byte> result = new((ascii.Length + 1) / 2);
        for (int i = 0; i < ascii.Length; i += 2)
        {
            int hi = Nibble(ascii[i]);
            // A lone trailing digit gets a zero low nibble; "ABC" gives AB C0.
            int lo = i + 1 < ascii.Length ? Nibble(ascii[i + 1]) : 0;
            result.Add((byte)((hi << 4) | lo));
        }
        return result.ToArray();
    }

    private static readonly ushort[] Crc16Table = BuildCrc16Table();
    private static readonly byte[] Crc8SelmetraTable = BuildCrc8SelmetraTable();

    private static ushort[] BuildCrc16Table()
    {
        ushort[] table = new ushort[256];
        for (int idx = 0; idx < 256; idx++)
        {
            ushort x = (ushort)idx;
            for (int i = 0; i < 8; i++)
                x = (ushort)((x >> 1) ^ ((x & 1) != 0 ? 0x8408 : 0));
            table[idx] = x;
        }
        return table;
    }

    /// <summary>
    /// Table-driven reflected CRC-16 over <paramref name="data"/>, continuing
    /// from <paramref name="crc"/>.
    /// </summary>
    public static ushort Crc16(ushort crc, ReadOnlySpan<byte> data)
    {
        foreach (byte b in data)
        {
            // The low byte of the running CRC picks the table row because the polynomial is
            // reflected.
            int idx = (b ^ crc) & 0xFF;
            crc = (ushort)((crc >> 8) ^ Crc16Table[idx]);
        }
        return crc;
    }

    private static byte[] BuildCrc8SelmetraTable()
    {
        byte[] table = new byte[256];
        for (int idx = 0; idx < 256; idx++)
        {
            byte x = (byte)idx;
            for (int i = 0; i < 8; i++)
            {
                // The top bit is tested before the shift, since shifting drops it from the byte.
                bool top = (x & 0x80) != 0;
                x <<= 1;
                if (top) x ^= 0x31;
            }
            table[idx] = x;
        }
        return table;
    }

    /// <summary>CRC-8 over <paramref name="data"/>: polynomial 0x31, seed 0, most significant bit first.</summary>
    public static byte Crc8Selmetra(ReadOnlySpan<byte> data)
    {
        byte crc = 0;
        foreach (byte b in data)
            crc = Crc8SelmetraTable[crc ^ b];
        return crc;
    }
}
