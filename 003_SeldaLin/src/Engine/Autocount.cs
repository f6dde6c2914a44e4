namespace SeldaLin.Engine;

/// <summary>
/// Byte-count preamble that appears between delimiter (or sync) and checksum
/// in binary commands. Drives receive loops and checksum range; every
/// binary command picks one to read and verify its frames.
/// </summary>
public abstract record Autocount
{
    /// <summary>
    /// Private protected constructor means no type outside this assembly can derive, so switches
    /// over autocount kinds only see the nested cases.
    /// </summary>
    private protected Autocount() { }

    /// <summary>Instance sentinel for commands without an autocount.</summary>
    public sealed record NoAutocount : Autocount
    {
        public NoAutocount() { }
        /// <summary>
        /// Shared default for CmdSpec; record value equality makes any new NoAutocount equal to it.
        /// </summary>
        public static NoAutocount Instance { get; } = new();
    }

    /// <summary>Binary byte counter. Used on 430A/910/930 binary commands.</summary>
    public sealed record Binary(int Size) : Autocount;

    /// <summary>ASCII hex nibbles giving the byte length. Used on 45x/430X commands.</summary>
    public sealed record HexNibble(int Size) : Autocount;
}
