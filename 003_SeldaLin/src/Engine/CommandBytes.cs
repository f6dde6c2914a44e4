using System.Text;

namespace SeldaLin.Engine;

/// <summary>The exact wire bytes of one instrument command.</summary>
public sealed class CommandBytes
{
    private readonly byte[] _bytes;

    /// <summary>
    /// The array is kept by reference, not copied, so the caller must not change it afterwards.
    /// </summary>
    internal CommandBytes(byte[] bytes) => _bytes = bytes;

    /// <summary>
    /// Characters outside ASCII are encoded as '?' by Encoding.ASCII.
    /// </summary>
    internal CommandBytes(string ascii) => _bytes = Encoding.ASCII.GetBytes(ascii);

    /// <summary>The raw bytes.</summary>
    public ReadOnlySpan<byte> Span => _bytes;

    /// <summary>Length in bytes.</summary>
    public int Length => _bytes.Length;

    /// <summary>Whether the command is empty.</summary>
    public bool IsEmpty => _bytes.Length == 0;

    /// <inheritdoc />
    public override string ToString() => Encoding.ASCII.GetString(_bytes);

    internal static CommandBytes Empty { get; } = new([]);
}
