namespace SeldaLin.Engine;

/// <summary>How long a transport waits for a read, from the session's <see cref="Pacing"/>.</summary>
public static class TransportTimeouts
{
    /// <summary>
    /// The whole time allowed for reading <paramref name="byteCount"/> bytes: the read constant plus
    /// the per-byte allowance for each of them.
    /// </summary>
    public static TimeSpan Compute(Pacing pacing, int byteCount) =>
        pacing.ReadTimeoutConstant + pacing.PerByteTimeout * Math.Max(byteCount, 0);
}
