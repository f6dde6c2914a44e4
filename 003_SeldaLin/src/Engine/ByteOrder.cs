namespace SeldaLin.Engine;

/// <summary>Byte order of a numeric field (checksum, autocount) on the wire.</summary>
public enum ByteOrder
{
    /// <summary>Little-endian as sent.</summary>
    NoReverse,

    /// <summary>Each byte pair is swapped before the little-endian read.</summary>
    Reverse,
}
