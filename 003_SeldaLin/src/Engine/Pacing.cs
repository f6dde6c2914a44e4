namespace SeldaLin.Engine;

/// <summary>
/// Timing envelope. <see cref="InterCommand"/> is fixed at session level
/// (~30ms for both 9600 and 115200 per the PDF). The remaining timeouts are
/// computed at dispatch time by <see cref="TransportTimeouts.Compute"/> using
/// this struct plus the per-command <see cref="CmdSpec.FixedCount"/>.
/// <para>
/// Per-command overrides go through <see cref="WithReadConstant"/>; this
/// struct defines only the session defaults.
/// </para>
/// </summary>
public readonly record struct Pacing(
    TimeSpan InterCommand,
    TimeSpan PerByteTimeout,
    TimeSpan ReadTimeoutConstant)
{
    /// <summary>430 / 45x 9600-baud defaults. ReadTotalTimeoutConstant = 500ms per chapter 3.</summary>
    public static Pacing Default9600 { get; } = new(
        InterCommand:        TimeSpan.FromMilliseconds(30),
        PerByteTimeout:      TimeSpan.FromMilliseconds( 2),
        ReadTimeoutConstant: TimeSpan.FromMilliseconds(500));

    /// <summary>430A / 910 / 930 115200-baud defaults. ReadTotalTimeoutConstant = 2000ms per chapter 4/5.</summary>
    public static Pacing Default115200 { get; } = new(
        InterCommand:        TimeSpan.FromMilliseconds(30),
        PerByteTimeout:      TimeSpan.FromMilliseconds( 1),
        ReadTimeoutConstant: TimeSpan.FromMilliseconds(2000));

    /// <summary>Per-command ReadTotalTimeoutConstant override.</summary>
    public Pacing WithReadConstant(int milliseconds)
        => this with { ReadTimeoutConstant = TimeSpan.FromMilliseconds(milliseconds) };
}
