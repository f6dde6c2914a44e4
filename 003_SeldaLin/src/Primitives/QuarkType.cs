namespace SeldaLin.Primitives;

/// <summary>
/// The type of a QUARK value: the low five bits of its head byte.
/// </summary>
/// <remarks>
/// The format's own numbering is not in this repository, so this is a plain consistent one: the
/// wire types run from 0 to 31 (<see cref="QuarkReader"/> masks the head with 0x1f), the array
/// types form one contiguous run from <see cref="FloatArray"/> to <see cref="StringArray"/>, and
/// <see cref="AggregateEnd"/>, which only the 0xe0 modifier produces, sits outside the wire range.
/// </remarks>
public enum QuarkType
{
    Null = 0,
    Float = 1,
    Double = 2,
    Long = 3,
    ULong = 4,
    Word = 5,
    UWord = 6,
    Byte = 7,
    UByte = 8,
    Boolean = 9,
    String = 10,
    Aggregate = 11,
    FloatArray = 12,
    DoubleArray = 13,
    LongArray = 14,
    ULongArray = 15,
    WordArray = 16,
    UWordArray = 17,
    ByteArray = 18,
    UByteArray = 19,
    StringArray = 20,
    AggregateEnd = 32,
}
