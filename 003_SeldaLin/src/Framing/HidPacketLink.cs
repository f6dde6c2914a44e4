using SeldaLin.Transport;

namespace SeldaLin.Framing;

/// <summary>
/// The USB-HID packet set: nine-byte frames, the first byte the report id, the second a packet number.
/// </summary>
public static class HidPacketLink
{
    /// <summary>The report id byte at the start of every frame.</summary>
    public const int ReportSize = 1;

    /// <summary>The size of the packets inside a set.</summary>
    public const int PacketSize = FrameSize - ReportSize;

    /// <summary>The size of every frame, report id included.</summary>
    public const int FrameSize = 9;

    /// <summary>Bit 7 of the packet number marks the first packet of a set.</summary>
    private const byte FirstPacketFlag = 0x80;

    /// <summary>
    /// Packet numbers are seven bits; the top bit is the first-packet flag.
    /// </summary>
    private const byte MaxCount = 0x7F;

    /// <summary>
    /// Encode a command as a packet set.
    /// <para>
    /// The first frame is numbered 1 with the first-packet flag set; later frames are numbered on from
    /// there, wrapping to 0 after 0x7F. Every frame carries up to seven command bytes after the number.
    /// </para>
    /// </summary>
    public static IReadOnlyList<byte[]> EncodeCommand(ReadOnlySpan<byte> command)
    {
        // Shorter commands are rejected before any frame is built.
        if (command.Length < 3) throw ProtoException.Malformed("a HID command needs a command byte and two length bytes");

        var frames = new List<byte[]>();
        byte number = 1;
        var first = new byte[FrameSize];
        // Byte 0, the report id, stays 0; the first frame is numbered 0x81.
        first[1] = (byte)(number | FirstPacketFlag);
        // Seven command bytes fit after the number: a 10-byte command gives frame 0x81 with 7
        // bytes and frame 0x02 with 3, zero-padded.
        int firstCount = Math.Min(command.Length, PacketSize - 1);
        command.Slice(0, firstCount).CopyTo(first.AsSpan(2));
        frames.Add(first);

        int offset = firstCount;
        while (offset < command.Length)
        {
            number = number >= MaxCount ? (byte)0 : (byte)(number + 1);
            var continuation = new byte[FrameSize];
            continuation[1] = number;
            int count = Math.Min(command.Length - offset, PacketSize - 1);
            command.Slice(offset, count).CopyTo(continuation.AsSpan(2));
            offset += count;
            frames.Add(continuation);
        }
        return frames;
    }

    /// <summary>
    /// Send a command set and read the reply set that follows it.
    /// <para>
    /// The reply's first packet is numbered one after the last packet sent, with the first-packet flag
    /// set; it carries a pass byte, the length (plus three) and the first four answer bytes. Continuation
    /// packets are numbered on from there and carry seven bytes each; the answer is cut to the length.
    /// </para>
    /// </summary>
    public static (byte Pass, byte[] Answer) Exchange(IByteTransport transport, ReadOnlySpan<byte> command, int maxPayload)
    {
        transport.ClearInput();
        byte sent = 0;
        foreach (byte[] frame in EncodeCommand(command))
        {
            transport.Write(frame);
            // Only the number of the last frame sent is kept, without the flag.
            sent = (byte)(frame[1] & MaxCount);
        }

        // The first reply packet: bytes 3 and 4 carry the payload length, three protocol bytes included.
        var first = new byte[FrameSize];
        transport.ReadExact(first);
        // After two frames sent (last numbered 0x02), the reply must open with 0x83.
        byte expected = (byte)((sent + 1) | FirstPacketFlag);
        if (first[1] != expected) throw ProtoException.Malformed($"hid packet count 0x{first[1]:x2}, expected 0x{expected:x2}");

        byte pass = first[2];
        // Little-endian length minus the three protocol bytes: 0x0B, 0x00 gives 8 answer bytes. A
        // value under 3 gives 0.
        int length = Math.Max(first[3] + (first[4] << 8) - 3, 0);
        if (length > maxPayload) throw ProtoException.TooLong(maxPayload);

        var answer = new List<byte>(length);
        // Bytes 5 to 8: the first four answer bytes.
        answer.AddRange(first[5..FrameSize]);

        // Continuation numbering goes on from the first reply packet's number, without the flag.
        byte count = (byte)((sent + 1) & MaxCount);
        while (answer.Count < length)
        {
            var continuation = new byte[FrameSize];
            transport.ReadExact(continuation);
            count = count >= MaxCount ? (byte)0 : (byte)(count + 1);
            if (continuation[1] != count) throw ProtoException.Malformed($"hid continuation count 0x{continuation[1]:x2}, expected 0x{count:x2}");
            answer.AddRange(continuation[2..FrameSize]);
        }
        // Padding is cut off: for 8 answer bytes, 4 + 7 = 11 are read and 8 kept.
        return (pass, answer.Take(length).ToArray());
    }
}
