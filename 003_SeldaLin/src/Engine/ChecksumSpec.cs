namespace SeldaLin.Engine;

/// <summary>
/// Trailing checksum choice per command: either NoChecksum or Some, with kind, size, seed and
/// autocount coverage.
/// </summary>
public abstract record ChecksumSpec
{
    /// <summary>
    /// No type outside this assembly can derive, keeping the two checksum cases the only ones.
    /// </summary>
    private protected ChecksumSpec() { }

    /// <summary>Instance sentinel. Most text-protocol events declare no trailing checksum.</summary>
    public sealed record NoChecksum : ChecksumSpec
    {
        public NoChecksum() { }
        /// <summary>
        /// Shared CmdSpec default; value equality makes separately created instances compare equal.
        /// </summary>
        public static NoChecksum Instance { get; } = new();
    }

    /// <param name="Kind">Which wire encoding the device uses for the checksum.</param>
    /// <param name="Size">Trailing checksum bytes read from the wire after the payload.</param>
    /// <param name="Seed">Starting value of the sum or CRC.</param>
    /// <param name="IncludeAutocount">Whether the autocount bytes are folded into the checksum range.</param>
    public sealed record Some(
        ChecksumKind Kind,
        int          Size,
        uint         Seed,
        bool         IncludeAutocount) : ChecksumSpec;
}
