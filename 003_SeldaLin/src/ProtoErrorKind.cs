namespace SeldaLin;

/// <summary>What went wrong at the protocol layer; the flow layer branches on this alone.</summary>
public enum ProtoErrorKind
{
    /// <summary>I/O failure on the port or link, a read timeout included.</summary>
    Transport,

    /// <summary>The instrument answered with its exception ack: it refuses or has nothing stored.</summary>
    ExceptionAck,

    /// <summary>Something that looks like an ack but is neither the good nor the exception ack.</summary>
    AckMismatch,

    /// <summary>No ack within the garbage limit.</summary>
    AckNotFound,

    /// <summary>The instrument reports zero records, or sent nothing at all.</summary>
    NoData,

    /// <summary>The reply does not start with the command's prefix.</summary>
    PrefixMismatch,

    /// <summary>Nothing arrived within a listen window.</summary>
    ListenTimeout,

    /// <summary>The record count field is not a valid count.</summary>
    BadAutocount,

    /// <summary>The reply's checksum does not match the one computed over it.</summary>
    ChecksumMismatch,

    /// <summary>The reply exceeds its maximum size.</summary>
    TooLong,

    /// <summary>The reply is not in the shape its framing requires.</summary>
    Malformed,

    /// <summary>The instrument answered, but not as the instrument it was taken for.</summary>
    UnexpectedReply,
}
