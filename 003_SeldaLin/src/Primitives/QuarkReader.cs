/*
 * Decodes one record of a tagged binary format from a byte array, with a single cursor shared by
 * every read method. Each value starts with a head byte: its top three bits choose how the value
 * is stored (a constant, one byte, one word, an inline small number, an end marker or full width),
 * and its low five bits give the type. Aggregates read values until an end marker, and arrays read
 * a length and then their elements. Reads past the end return zeros instead of throwing and set a
 * flag, so ConsumedExactly separates a clean decode from a short or corrupt record.
 */
namespace SeldaLin.Primitives;

public sealed class QuarkReader
{
    private const byte TypeMask = 0x1f;
    private const byte ModifierMask = 0xe0;
    /// <summary>
    /// 0x20 and 0x40 carry the constants 0 and 1 with no further bytes, 0x60 and 0x80 are followed
    /// by one byte or one big-endian word, 0xa0 and 0xc0 hold a small signed or unsigned number in
    /// the low bits, 0xe0 ends an aggregate, and 0x00 falls to the type's full-width encoding.
    /// </summary>
    private const byte ModifierZero = 0x20;
    private const byte ModifierOne = 0x40;
    private const byte ModifierByte = 0x60;
    private const byte ModifierWord = 0x80;
    private const byte ModifierByteCon = 0xa0;
    private const byte ModifierUByteCon = 0xc0;
    private const byte ModifierAggregateEnd = 0xe0;

    public const int RecordMarker = 0x7fff;

    private readonly byte[] _data;
    /// <summary>
    /// Set by any read that asked for bytes beyond the end; no code clears it, so one short read
    /// marks the whole record.
    /// </summary>
    private bool _overran;

    public QuarkReader(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        _data = data;
    }

    public int Position { get; private set; }

    public int Length => _data.Length;

    /// <summary>True once every byte has been read.</summary>
    public bool AtEnd => Position >= _data.Length;

    /// <summary>
    /// True when the record decoded cleanly to its very end. False means it ended mid-value.
    /// </summary>
    public bool ConsumedExactly => Position == _data.Length && !_overran;

    /// <summary>
    /// Past the end this returns 0 and sets the overrun flag instead of throwing, so a truncated
    /// record still decodes, with zero-filled values.
    /// </summary>
    public byte ReadByte()
    {
        if (Position < _data.Length)
        {
            return _data[Position++];
        }

        _overran = true;
        return 0;
    }

    /// <summary>Returns the requested number of bytes without advancing past the record's end.</summary>
    /// <remarks>
    /// A corrupt reply can ask for more bytes than the record holds, and that must be survived:
    /// whatever of the request fits is copied, and zero pads out the remainder.
    /// </remarks>
    public byte[] ReadRaw(int count)
    {
        // Example: 10 bytes, position 8, count 4: available is 2, two bytes are copied, position
        // becomes 10, and the last two result bytes stay zero.
        int available = Math.Max(0, Math.Min(count, _data.Length - Position));
        var raw = new byte[count];
        _data.AsSpan(Position, available).CopyTo(raw);
        Position += available;
        if (available < count)
        {
            _overran = true;
        }

        return raw;
    }

    public string ReadCString()
    {
        // Scans to the next NUL or the record end; the NUL is skipped but not included, and a
        // string with no terminator ends at the record end without setting the overrun flag.
        int start = Position;
        while (Position < _data.Length && _data[Position] != 0)
        {
            Position++;
        }

        var value = DeviceText.Decode(_data[start..Position]);
        if (Position < _data.Length)
        {
            Position++;
        }

        return value;
    }

    /// <summary>
    /// Quark stores a symbol's small id in one byte, or — with the top bit set — in two.
    /// </summary>
    public int ReadQuarkId()
    {
        // Example: 0x05 gives 5, and 0x81 0x02 gives (0x01 << 8) | 0x02 = 258; the second byte
        // reads as zero if the record ends early.
        byte value = ReadByte();
        if ((value & 0x80) == 0)
        {
            return value;
        }

        return (value & 0x7f) << 8 | ReadByte();
    }

    public QuarkValue ReadTypedValue()
    {
        // Example: head 0x61 has modifier 0x60 and type code 1, so one more byte follows, read as
        // signed or unsigned according to the type.
        byte head = ReadByte();
        byte modifier = (byte)(head & ModifierMask);
        var type = (QuarkType)(head & TypeMask);

        switch (modifier)
        {
            case ModifierAggregateEnd:
                return new QuarkValue(QuarkType.AggregateEnd, null, null, null);

            case ModifierByteCon:
            {
                // The low five bits form a signed 5-bit number: 0xA3 gives 3 and 0xBE gives 30 -
                // 32 = -2, so the range is -16 to 15, always typed Byte.
                int value = head & 0x1f;
                if ((value & 0x10) != 0)
                {
                    value -= 32;
                }

                return new QuarkValue(QuarkType.Byte, value, null, null);
            }

            case ModifierUByteCon:
                // The unsigned counterpart, 0 to 31, always typed UByte.
                return new QuarkValue(QuarkType.UByte, head & 0x1f, null, null);

            case ModifierZero:
                return new QuarkValue(type, 0, null, null);

            case ModifierOne:
                return new QuarkValue(type, 1, null, null);

            case ModifierByte:
                // For signed types the byte 0xFF reads as -1; for the others it reads as 255.
                return new QuarkValue(type, IsSigned(type) ? (sbyte)ReadByte() : ReadByte(), null, null);

            case ModifierWord:
            {
                // A float type in a word is the upper half of a single's bits: word 0x3F80 becomes
                // 0x3F800000, which is 1.0.
                ushort word = ReadUInt16();
                if (IsFloating(type))
                {
                    return new QuarkValue(type, WordToFloat(word), null, null);
                }

                return new QuarkValue(type, IsSigned(type) ? (short)word : word, null, null);
            }

            // Modifier 0x00: the value is stored at the full width of its type.
            default:
                if (type == QuarkType.Aggregate)
                {
                    // Aggregates nest by recursion, and each level consumes its own end marker.
                    return new QuarkValue(type, null, null, ReadAggregate());
                }

                if (IsArray(type))
                {
                    return ReadArray(type);
                }

                return ReadScalar(type);
        }
    }

    public IReadOnlyList<QuarkValue> ReadAggregate()
    {
        var items = new List<QuarkValue>();
        // Stops at an end marker, which is consumed but not added, or at the record end, so an
        // aggregate with no end marker still returns the items read.
        while (!AtEnd)
        {
            var value = ReadTypedValue();
            if (value.IsEnd)
            {
                break;
            }

            items.Add(value);
        }

        return items;
    }

    /// <summary>
    /// Multi-byte values are big-endian; ReadRaw zero-pads a short tail, so a truncated value
    /// decodes from its available leading bytes followed by zeros. Other type codes consume nothing
    /// and give an empty value.
    /// </summary>
    private QuarkValue ReadScalar(QuarkType type) => type switch
    {
        QuarkType.Float => new QuarkValue(type, System.Buffers.Binary.BinaryPrimitives.ReadSingleBigEndian(ReadRaw(4)), null, null),
        QuarkType.Double => new QuarkValue(type, System.Buffers.Binary.BinaryPrimitives.ReadDoubleBigEndian(ReadRaw(8)), null, null),
        QuarkType.Long => new QuarkValue(type, System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(ReadRaw(4)), null, null),
        QuarkType.ULong => new QuarkValue(type, System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(ReadRaw(4)), null, null),
        QuarkType.Word => new QuarkValue(type, System.Buffers.Binary.BinaryPrimitives.ReadInt16BigEndian(ReadRaw(2)), null, null),
        QuarkType.UWord => new QuarkValue(type, ReadUInt16(), null, null),
        QuarkType.Byte => new QuarkValue(type, (sbyte)ReadByte(), null, null),
        QuarkType.UByte or QuarkType.Boolean => new QuarkValue(type, ReadByte(), null, null),
        QuarkType.String => new QuarkValue(type, null, ReadCString(), null),
        _ => new QuarkValue(type, null, null, null),
    };

    private QuarkValue ReadArray(QuarkType type)
    {
        int length = ReadArrayLength();
        int remaining = _data.Length - Position;
        // A negative or oversized length is cut to the bytes that remain, so a length of 10 with 6
        // bytes left becomes 6 and flags the overrun.
        if (length < 0 || length > remaining)
        {
            // A length the record cannot hold is cut to the bytes that are actually there.
            _overran = true;
            length = Math.Max(0, remaining);
        }

        var values = new List<QuarkValue>();

        if (type == QuarkType.StringArray)
        {
            // The raw bytes are split at NULs, and each piece is decoded as device text.
            foreach (var item in Split(ReadRaw(length)))
            {
                values.Add(new QuarkValue(QuarkType.String, null, DeviceText.Decode(item), null));
            }

            return new QuarkValue(type, null, null, values);
        }

        var element = ElementType(type);
        int size = ElementSize(type);
        // The element count is the byte length divided by the element size, rounded down, so 10
        // bytes of a 4-byte type give 2 elements and the 2 leftover bytes are not read.
        int count = size > 0 ? length / size : 0;

        for (int i = 0; i < count; i++)
        {
            values.Add(ReadScalar(element));
        }

        return new QuarkValue(type, null, null, values);
    }

    private int ReadArrayLength()
    {
        // Below 0x80 the byte is the length itself; otherwise its low seven bits count the
        // big-endian length bytes that follow, so 0x82 0x01 0x00 gives 256.
        byte first = ReadByte();
        if ((first & 0x80) == 0)
        {
            return first;
        }

        int length = 0;
        for (int i = 0; i < (first & 0x7f); i++)
        {
            length = (length << 8) | ReadByte();
        }

        return length;
    }

    private ushort ReadUInt16()
        => System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(ReadRaw(2));

    /// <summary>Reinterprets a word's bits as the top half of an IEEE-754 single.</summary>
    /// <remarks>
    /// A confusing-looking joint in the file format: a small float is transmitted as a *word* of
    /// its bit pattern. Two means of saving two bytes, mixed together.
    /// </remarks>
    private static double WordToFloat(ushort word) => BitConverter.Int32BitsToSingle(word << 16);

    /// <summary>
    /// A NUL ends each string, and the run of zero bytes that <see cref="QuarkReader.ReadRaw"/> pads a short
    /// read with yields nothing more of them.
    /// </summary>
    private static IEnumerable<byte[]> Split(byte[] data)
    {
        // Empty pieces are skipped, so "a\0\0b" yields "a" and "b", and a trailing NUL or zero
        // padding adds no strings.
        int start = 0;
        for (int i = 0; i <= data.Length; i++)
        {
            if (i == data.Length || data[i] == 0)
            {
                if (i > start)
                {
                    yield return data[start..i];
                }

                start = i + 1;
            }
        }
    }

    private static bool IsFloating(QuarkType type)
        => type is QuarkType.Float or QuarkType.Double or QuarkType.FloatArray or QuarkType.DoubleArray;

    private static bool IsSigned(QuarkType type)
        => type is QuarkType.Long or QuarkType.Word or QuarkType.Byte
            or QuarkType.LongArray or QuarkType.WordArray or QuarkType.ByteArray;

    /// <summary>
    /// Any type code numerically between FloatArray and StringArray, both included, is treated as
    /// an array.
    /// </summary>
    private static bool IsArray(QuarkType type) => type is >= QuarkType.FloatArray and <= QuarkType.StringArray;

    private static QuarkType ElementType(QuarkType array) => array switch
    {
        QuarkType.FloatArray => QuarkType.Float,
        QuarkType.DoubleArray => QuarkType.Double,
        QuarkType.LongArray => QuarkType.Long,
        QuarkType.ULongArray => QuarkType.ULong,
        QuarkType.WordArray => QuarkType.Word,
        QuarkType.UWordArray => QuarkType.UWord,
        QuarkType.ByteArray => QuarkType.Byte,
        QuarkType.UByteArray => QuarkType.UByte,
        _ => QuarkType.Null,
    };

    /// <summary>
    /// These sizes match the bytes that ReadScalar consumes for each element type: 4 for Float,
    /// Long and ULong, 8 for Double, 2 for the word types and 1 for the byte types.
    /// </summary>
    private static int ElementSize(QuarkType array) => array switch
    {
        QuarkType.FloatArray or QuarkType.LongArray or QuarkType.ULongArray => 4,
        QuarkType.DoubleArray => 8,
        QuarkType.WordArray or QuarkType.UWordArray => 2,
        QuarkType.ByteArray or QuarkType.UByteArray => 1,
        _ => 1,
    };
}
