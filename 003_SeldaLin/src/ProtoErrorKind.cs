namespace SeldaLin;

/// <summary>What kind of protocol failure a <see cref="ProtoException"/> reports; the flow layer branches on it.</summary>
public enum ProtoErrorKind
{
    /// <summary>I/O failure on the serial port or file transport.</summary>
    Transport,
    /// <summary>The instrument answered with its exception ack.</summary>
    ExceptionAck,
    /// <summary>The ack was neither the good one nor the exception one.</summary>
    AckMismatch,
    /// <summary>No recognisable ack was found.</summary>
    AckNotFound,
    /// <summary>The instrument reports zero records.</summary>
    NoData,
    /// <summary>The reply did not start with the command's prefix.</summary>
    PrefixMismatch,
    /// <summary>Nothing arrived within the listen window.</summary>
    ListenTimeout,
    /// <summary>The autocount field is not valid.</summary>
    BadAutocount,
    /// <summary>The computed checksum differs from the one received.</summary>
    ChecksumMismatch,
    /// <summary>The reply exceeds the maximum expected size.</summary>
    TooLong,
    /// <summary>The reply is not in the expected form.</summary>
    Malformed,
}
