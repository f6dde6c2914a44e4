namespace SeldaLin.Engine;

/// <summary>
/// Command specification. Every property the request layer consults lives
/// here; the engine switches on the command's <see cref="Payload"/> and on the
/// specific command's data.
/// </summary>
public sealed record CmdSpec
{
    /// <summary>Human-readable event name for diagnostics and pedagogy.</summary>
    public required string Name { get; init; }

    /// <summary>Single-byte event, or multi-byte payload signalling adapter selection.</summary>
    public required CommandBytes Command { get; init; }

    /// <summary>Parsed ACK spec; <see cref="AckSpec.NoAck"/> when the event has no ACK.</summary>
    public AckSpec Ack { get; init; } = AckSpec.NoAck.Instance;

    /// <summary>Bytes the adapter writes between delimiter and autocount.</summary>
    public byte[] CommandPrefix { get; init; } = [];

    /// <summary>Response shape; chains subsequent reads, error handling, and downstream parsing.</summary>
    public PayloadKind Payload { get; init; } = PayloadKind.NoPayload.Instance;

    /// <summary>Byte order of a numeric payload leg. <see cref="SeldaLin.Engine.ByteOrder.NoReverse"/> for commands with no numeric legs.</summary>
    public ByteOrder ByteOrder { get; init; } = ByteOrder.NoReverse;

    /// <summary>
    /// Command-rule byte count. A positive integer for commands whose response length is fixed,
    /// 0 for everything else (variable-length or commands with no payload at all).
    /// It describes a property of the command spec
    /// (the protocol fixing how many bytes for some commands), not a per-read count.
    /// </summary>
    public int FixedCount { get; init; }

    /// <summary>Autocount scheme; <see cref="SeldaLin.Engine.Autocount.NoAutocount"/> when the event has none.</summary>
    public Autocount Autocount { get; init; } = Autocount.NoAutocount.Instance;

    /// <summary>Byte count of the per-spec prefix inside the binary sync frame. 0 for text and 45x.</summary>
    public int BinaryHeaderSize { get; init; }

    /// <summary>Trailing checksum spec; <see cref="ChecksumSpec.NoChecksum.Instance"/> when the event has none.</summary>
    public ChecksumSpec Checksum { get; init; } = ChecksumSpec.NoChecksum.Instance;

    /// <summary>
    /// Hard cap on bytes the receive loop will accept for this command in variable-payload
    /// phases. If a response would exceed the cap, the
    /// runner raises <see cref="ProtoException"/> rather than reading further. Defends memory
    /// against a runaway sender. Default 64 KB is generous relative to every observed
    /// binary sweep size (largest is ~14 KB for 910 DCV at 500 samples); 45x sweeps top
    /// out around 1–2 KB.
    /// </summary>
    public int MaxPayload { get; init; } = 65536;
}
