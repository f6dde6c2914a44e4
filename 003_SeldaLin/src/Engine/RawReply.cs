namespace SeldaLin.Engine;

/// <summary>Raw answer to one PRO: the bytes exactly as received, before any decoding.</summary>
/// <remarks>
/// <para>
/// <see cref="Header"/> is <c>ACK + sequence + payload</c> with the transport checksum
/// verified and stripped but <b>no</b> <c>CRLF</c> split applied - so a string header and
/// any binary tail meet in one array. <see cref="Records"/> is that same bytes split on
/// <c>CRLF</c> for record-shaped replies.
/// </para>
/// <para>
/// <see cref="Wire"/> is every byte the instrument sent, checksum included, so a caller
/// can archive what came off the cable without reasoning about which path it took.
/// </para>
/// </remarks>
public sealed record RawReply
{
    /// <summary>
    /// Measured for this one exchange only; the Empty reply carries zero.
    /// </summary>
    public TimeSpan Elapsed { get; init; }

    /// <summary>
    /// Empty when nothing was received; callers should check Length rather than null.
    /// </summary>
    public byte[] Header { get; init; } = [];
    public IReadOnlyList<byte[]> Records { get; init; } = [];

    /// <summary>
    /// Longer than Header by at least the checksum byte, since Header has it stripped.
    /// </summary>
    public byte[] Wire { get; init; } = [];

    /// <summary>
    /// <c>false</c> while the bytes were accepted <b>without</b> their trailing
    /// checksum byte verifying.
    /// </summary>
    /// <remarks>
    /// The flag names one outcome of one exchange. It describes a reply <i>after</i> it
    /// has arrived, never a verdict that the channel is settled.
    /// </remarks>
    public bool ChecksumVerified { get; init; }

    /// <summary>
    /// Shared instance with every array empty and ChecksumVerified false, so it never counts as a
    /// verified reply.
    /// </summary>
    public static RawReply Empty { get; } = new()
    {
        Elapsed = TimeSpan.Zero, Header = [], Records = [], Wire = [],
    };
}
