namespace SeldaLin;

/// <summary>
/// Something that can go wrong at the protocol layer. The <see cref="Kind"/> is
/// what the flow layer looks for; the message is for a human.
/// </summary>
public class ProtoException : Exception
{
    /// <summary>
    /// Every protocol failure goes through here, so the flow layer can branch on Kind alone;
    /// subclasses only add detail.
    /// </summary>
    public ProtoException(ProtoErrorKind kind, string message, Exception? innerException = null)
        : base(message, innerException)
    {
        Kind = kind;
    }

    /// <summary>
    /// Set once at construction; the helpers below are the usual way to pick it.
    /// </summary>
    public ProtoErrorKind Kind { get; }

    /// <summary>The statement being executed when the failure happened, if known.</summary>
    public string? Statement { get; init; }

    /// <summary>
    /// True for the things the meter itself says: an exception ack, or no
    /// recognisable ack at all. A malformed reply or a bad checksum is neither.
    /// </summary>
    public bool IsMeterStatement =>
        Kind is ProtoErrorKind.ExceptionAck or ProtoErrorKind.AckMismatch or ProtoErrorKind.AckNotFound;

    /// <summary>True for the "there is no memory" outcomes that callers usually treat as success.</summary>
    public bool IsEmptyMemory => Kind is ProtoErrorKind.ExceptionAck or ProtoErrorKind.NoData;

    /// <summary>
    /// Raised by the autocount parser when the count is zero, which callers read as an empty memory
    /// rather than an error.
    /// </summary>
    public static ProtoException NoData() =>
        new(ProtoErrorKind.NoData, "The instrument reports zero records.");

    public static ProtoException ExceptionAck(string ack) =>
        new(ProtoErrorKind.ExceptionAck, $"The instrument returned exception ack \"{ack}\".");

    public static ProtoException AckMismatch(string got, string good, string exception) =>
        new(ProtoErrorKind.AckMismatch,
            $"Unrecognised command ack \"{got}\" (expected \"{good}\" or \"{exception}\").");

    /// <summary>
    /// The limit is the number of bytes skipped while searching, carried into the message only.
    /// </summary>
    public static ProtoException AckNotFound(int limit) =>
        new(ProtoErrorKind.AckNotFound, $"No command ack found within {limit} bytes of garbage.");

    public static ProtoException PrefixMismatch(string got, string expected) =>
        new(ProtoErrorKind.PrefixMismatch, $"Command prefix mismatch: got \"{got}\", expected \"{expected}\".");

    public static ProtoException ListenTimeout() =>
        new(ProtoErrorKind.ListenTimeout, "No transfer received within the listen window.");

    public static ProtoException BadAutocount(string detail) =>
        new(ProtoErrorKind.BadAutocount, $"Autocount field is not valid ({detail}).");

    /// <summary>
    /// Both values print as lowercase hex; for example computed 0x1a2 against received 0x1a3.
    /// </summary>
    public static ProtoException ChecksumMismatch(uint computed, uint received) =>
        new(ProtoErrorKind.ChecksumMismatch,
            $"Checksum mismatch: computed 0x{computed:x}, instrument sent 0x{received:x}.");

    public static ProtoException TooLong(int max) =>
        new(ProtoErrorKind.TooLong, $"Reply exceeds the maximum expected size ({max} bytes).");

    public static ProtoException Malformed(string detail) =>
        new(ProtoErrorKind.Malformed, $"Malformed reply: {detail}");
}

/// <summary>I/O failure on the serial port or file transport.</summary>
public class TransportException(string message, Exception? innerException = null)
    : ProtoException(ProtoErrorKind.Transport, message, innerException);

/// <summary>
/// A read timed out before all bytes arrived: <see cref="Got"/> of
/// <see cref="Wanted"/> bytes had been read when it gave up.
/// </summary>
public sealed class TransportTimeoutException(int got, int wanted)
    : TransportException($"Timed out after reading {got} of {wanted} bytes.")
{
    /// <summary>
    /// Got is always below Wanted when the read gives up; the capture layer records only the first
    /// Got bytes.
    /// </summary>
    public int Got { get; } = got;
    public int Wanted { get; } = wanted;
}

/// <summary>
/// The tool wrote bytes that the script being replayed did not expect.
/// </summary>
public sealed class UnexpectedWriteException : TransportException
{
    /// <summary>
    /// Derives from TransportException, so it carries Kind Transport and is handled as an I/O
    /// failure.
    /// </summary>
    public UnexpectedWriteException(string sent, string expected)
        : base($"Unexpected write: sent {sent}, script expected {expected}.") { }
}
