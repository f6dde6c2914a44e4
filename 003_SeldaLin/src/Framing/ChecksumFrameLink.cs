using SeldaLin.Engine;
using SeldaLin.Transport;

namespace SeldaLin.Framing;

/// <summary>The 8-bit modular frame checksum and the CR-terminated exchange framed on it.</summary>
public static class ChecksumFrameLink
{
    private const byte Cr = 0x0d;

    /// <summary>
    /// One data byte, the checksum and CR make the shortest frame.
    /// </summary>
    private const int MinimumFrame = 3;

    public static RawReply Exchange(IByteTransport transport, ReadOnlySpan<byte> command, int fixedLength, int maxPayload)
    {
        ArgumentNullException.ThrowIfNull(transport);

        // Stale input is cleared before writing, so the reply cannot pick up bytes left from an
        // earlier exchange.
        transport.ClearInput();
        transport.Write(command);

        // Without a fixed length, the read grows until the buffer holds a complete frame.
        var wire = fixedLength > 0
            ? ReadFixed(transport, fixedLength)
            : ReadUntilConsistent(transport, maxPayload);

        // Marked verified because both read paths return a frame only once its checksum has
        // matched.
        return new RawReply { Records = [wire], Wire = wire, ChecksumVerified = true };
    }

    /// <summary>Sum of all bytes, modulo 0x100 — no XOR/sum-complement octet.</summary>
    public static byte Checksum(ReadOnlySpan<byte> data)
    {
        uint sum = 0;
        foreach (byte b in data)
        {
            // A uint cannot overflow on any realistic frame, and the mask keeps the low byte, so
            // 0x80 + 0x90 gives 0x10.
            sum += b;
        }

        return (byte)(sum & 0xff);
    }

    /// <summary>
    /// Whether the buffer is an intact CR-terminated frame whose checksum byte matches.
    /// </summary>
    public static bool IsComplete(ReadOnlySpan<byte> buffer)
        => buffer.Length >= MinimumFrame
            && buffer[^1] == Cr
            && Checksum(buffer[..^2]) == buffer[^2];

    private static byte[] ReadFixed(IByteTransport transport, int length)
    {
        var frame = new byte[length];
        transport.ReadExact(frame);

        // The CR is checked before the checksum, so a misaligned frame is reported as malformed.
        if (frame[^1] != Cr)
        {
            throw ProtoException.Malformed(
                $"expected a {length}-byte frame ending in CR, but byte {length - 1} is " +
                $"0x{frame[^1]:x2}");
        }

        byte computed = Checksum(frame.AsSpan()[..^2]);
        if (computed != frame[^2])
        {
            throw ProtoException.ChecksumMismatch(computed, frame[^2]);
        }

        return frame;
    }

    /// <summary>
    /// Accumulate single bytes until the buffer presents a complete checksum-terminated frame, so
    /// the read never overshoots the last byte of the frame into the next one.
    /// </summary>
    private static byte[] ReadUntilConsistent(IByteTransport transport, int maxPayload)
    {
        var frame = new List<byte>();
        var one = new byte[1];

        do
        {
            transport.ReadExact(one);
            frame.Add(one[0]);

            // A payload byte that happens to be CR can end the read early if the bytes before it
            // happen to sum to the checksum.
            if (IsComplete(System.Runtime.InteropServices.CollectionsMarshal.AsSpan(frame)))
            {
                return frame.ToArray();
            }
        }
        while (frame.Count <= maxPayload);

        throw ProtoException.TooLong(maxPayload);
    }
}
