namespace SeldaLin.Engine;

/// <summary>Wire encoding of a command's trailing checksum.</summary>
public enum ChecksumKind
{
    /// <summary>Reflected CRC-16 (polynomial 0x8408) from the seed, read as a binary field.</summary>
    Crc16,

    /// <summary>Byte sum from the seed, truncated to the field's size in bytes.</summary>
    AdditiveBinary,

    /// <summary>Byte sum from the seed, sent as ASCII hex: two characters per byte of the sum.</summary>
    AdditiveHexNibble,
}
