using SeldaLin.Engine;
using SeldaLin.Primitives;
using SeldaLin.Transport;

namespace SeldaLin.Framing;

/// <summary>
/// DLE/STX/ETX-framed packet link with control bytes, 2-bit sequence counters and CRC-16, plus
/// an ACK retry handshake. Extended replies are spread across consecutive info packets until an
/// EOF packet ends the reply.
/// </summary>
public static class PacketLink
{
    /// <summary>Data-link escape byte.</summary>
    public const byte Dle = 0x10;

    /// <summary>Start of text.</summary>
    public const byte Stx = 0x02;

    /// <summary>End of text.</summary>
    public const byte Etx = 0x03;

    /// <summary>EOF marker byte, which ends an extended reply.</summary>
    public const byte EofChar = 0x04;

    /// <summary>Control for sending an info packet.</summary>
    public const byte ControlInfo = 0;

    /// <summary>Control for an info acknowledgement.</summary>
    public const byte ControlAck = 1;

    /// <summary>Control for the connect request.</summary>
    public const byte ControlSim = 3;

    /// <summary>Control for the connect acknowledgement.</summary>
    public const byte ControlNsa = 7;

    /// <summary>Control for a request-to-resend.</summary>
    public const byte ControlRqr = 11;

    /// <summary>Maximum tries of the retry loop.</summary>
    private const int MaxTries = 3;

    /// <summary>Safety cap on an oversized packet.</summary>
    private const int MaxPacket = 4096;

    /// <summary>
    /// Builds a framed packet. Escaping maps every embedded DLE to DLE+DLE and the CRC is computed
    /// over the escaped body. The frame ends with DLE+ETX, then ~(CRC&amp;255) and ~(CRC&gt;&gt;8).
    /// </summary>
    /// <param name="control">Control byte; only info and ACK packets carry the counter.</param>
    /// <param name="counter">Two-bit sequence counter.</param>
    /// <param name="info">Payload to escape.</param>
    /// <returns>The complete escaped frame.</returns>
    public static byte[] Encode(byte control, byte counter, ReadOnlySpan<byte> info)
    {
        // Only info and ACK controls carry the counter, in bits 5-6; a counter of 3 on an info
        // packet gives 0x60, and other controls are sent unchanged.
        var cb = ((control == ControlInfo) || (control == ControlAck))
            ? (byte)(control | ((counter & 3) << 5))
            : control;
        var bytes = new List<byte> { Dle, Stx, cb };
        // The CRC starts at 0xffff and covers the control byte, the escaped body and the DLE+ETX
        // trailer, but not the DLE+STX preamble.
        var crc = Checksums.Crc16(0xffff, [cb]);
        foreach (var b in info)
        {
            bytes.Add(b);
            // An embedded DLE is sent doubled, and both copies go into the CRC so that it matches
            // what the receiver hashes off the wire.
            if (b == Dle)
            {
                bytes.Add(Dle);
                crc = Checksums.Crc16(crc, [Dle, Dle]);
            }
            else
            {
                crc = Checksums.Crc16(crc, [b]);
            }
        }
        bytes.Add(Dle);
        bytes.Add(Etx);
        crc = Checksums.Crc16(crc, [Dle, Etx]);
        // Both CRC bytes are complemented, low byte first; the receiver checks that CRC xor
        // received value equals 0xffff.
        bytes.Add((byte)(~(crc & 0xff)));
        bytes.Add((byte)(~(crc >> 8)));
        return [.. bytes];
    }

    /// <summary>Reads one frame, resyncing on the DLE+STX preamble.</summary>
    /// <param name="transport">The transport to read from.</param>
    /// <returns>The frame's control byte and unescaped info bytes.</returns>
    public static Frame ReadFrame(IByteTransport transport)
    {
        var one = new byte[1];
        // Bytes before DLE+STX are discarded so the reader can resync after noise, giving up after
        // MaxPacket + 1 skipped candidates.
        for (var skipped = 0; ; skipped++)
        {
            if (skipped > MaxPacket)
            {
                throw ProtoException.Malformed("no packet preamble found");
            }

            transport.ReadExact(one);
            if (one[0] != Dle)
            {
                continue;
            }

            // A DLE not followed by STX is dropped with the next byte, so DLE+DLE+STX is not seen
            // as a preamble here.
            transport.ReadExact(one);
            if (one[0] == Stx)
            {
                break;
            }
        }

        transport.ReadExact(one);
        var control = one[0];
        var crc = Checksums.Crc16(0xffff, [control]);
        var data = new List<byte>();
        while (true) // read until an unescaped DLE+ETX terminator
        {
            transport.ReadExact(one);
            if (one[0] == Dle)
            {
                // The CRC is updated with each raw byte, the escape DLE included, to mirror
                // Encode's hash over the escaped body.
                crc = Checksums.Crc16(crc, [Dle]);
                transport.ReadExact(one);
                if (one[0] == Dle)
                {
                    crc = Checksums.Crc16(crc, [Dle]);
                    data.Add(Dle);
                }
                else if (one[0] == Etx)
                {
                    crc = Checksums.Crc16(crc, [Etx]);
                    break;
                }
                else
                {
                    // Inside a frame a DLE may only be followed by DLE or ETX; anything else means
                    // the frame is corrupt.
                    throw ProtoException.Malformed($"unexpected escape byte 0x{one[0]:x2}");
                }
            }
            else
            {
                crc = Checksums.Crc16(crc, [one[0]]);
                data.Add(one[0]);
            }

            if (data.Count > MaxPacket)
            {
                throw ProtoException.Malformed("oversized packet");
            }
        }

        var tail = new byte[2];
        transport.ReadExact(tail);
        var got = (ushort)(tail[0] | (tail[1] << 8));
        // The sender complements its CRC, so a good frame gives crc xor got equal to 0xffff; for
        // example, crc 0x1234 expects 0xedcb.
        if ((crc ^ got) != 0xffff)
        {
            throw ProtoException.ChecksumMismatch((ushort)~crc, got);
        }

        return new Frame(control, [.. data]);
    }

    /// <summary>
    /// Connects, sends one request, and collects the info packets. When reading until EOF it
    /// listens until an EOF packet, enforcing a bound on the total bytes; otherwise it returns the
    /// first packet. A leading EOF packet yields an empty sequence.
    /// </summary>
    /// <param name="transport">The transport to use.</param>
    /// <param name="payload">The request payload.</param>
    /// <param name="tillEof">Whether to keep reading until an EOF packet.</param>
    /// <param name="maxBytes">Safety bound on total bytes read.</param>
    /// <param name="dialect">Terminator dialect.</param>
    /// <returns>The raw info packets in order.</returns>
    public static IReadOnlyList<byte[]> Exchange(
        IByteTransport transport,
        ReadOnlySpan<byte> payload,
        bool tillEof,
        int maxBytes,
        PacketDialect dialect)
    {
        var session = new Session(transport);
        session.Connect();
        session.SendInfo(payload);
        var packets = new List<byte[]>();
        var total = 0;
        while (true)
        {
            var info = session.ReceiveInfo();
            // The EOF packet ends the reply without being counted or returned, so if the first
            // packet is EOF the result is empty.
            if (tillEof && IsEofPacket(info, dialect))
            {
                break;
            }

            // The bound applies to the running total over all packets, not to each packet alone.
            total += info.Length;
            if (total > maxBytes)
            {
                throw ProtoException.TooLong(maxBytes);
            }

            packets.Add(info);
            if (!tillEof)
            {
                break;
            }
        }

        return packets;
    }

    /// <summary>
    /// Wizard725 accepts only a bare EOF byte; other dialects also accept EOF followed by a line
    /// feed.
    /// </summary>
    private static bool IsEofPacket(byte[] info, PacketDialect dialect) => dialect == PacketDialect.Wizard725
        ? info.Length == 1 && info[0] == EofChar
        : (info.Length == 1 && info[0] == EofChar) || (info.Length == 2 && info[0] == EofChar && info[1] == 0x0a);

    /// <summary>A decoded frame.</summary>
    public readonly record struct Frame(byte Control, byte[] Info)
    {
        /// <summary>The control kind with sequence bits masked off.</summary>
        public byte ControlType => (byte)(Control & 0x9f);

        /// <summary>The 2-bit sequence counter.</summary>
        public byte Sequence => (byte)((Control >> 5) & 3);
    }

    /// <summary>One link session over a transport.</summary>
    private sealed class Session(IByteTransport transport)
    {
        private readonly IByteTransport _transport = transport;
        private byte _counter;

        /// <summary>Sends a connect request and requires an NSA within three tries.</summary>
        public void Connect()
        {
            ProtoException? lastError = null;
            for (var attempt = 0; attempt < MaxTries; attempt++)
            {
                _transport.ClearInput();
                _transport.Write(Encode(ControlSim, 0, ReadOnlySpan<byte>.Empty));
                try
                {
                    Frame frame = ReadFrame(_transport);
                    if (frame.ControlType == ControlNsa)
                    {
                        // A successful connect resets the sequence, so both sides count from 0
                        // after the handshake.
                        _counter = 0;
                        return;
                    }

                    lastError = ProtoException.Malformed(
                        $"connect answered with control 0x{frame.Control:x2}, not NSA");
                }
                catch (ProtoException exception)
                {
                    // On the last attempt the latest error is kept so its kind and message appear
                    // in the final exception.
                    lastError = exception;
                }
            }

            throw new ProtoException(
                lastError?.Kind ?? ProtoErrorKind.Malformed,
                $"The instrument did not complete the packet-link connect handshake after {MaxTries} attempts ({lastError?.Message ?? "no reply"}).",
                lastError);
        }

        /// <summary>Sends an info packet, retrying on a missing or mismatched acknowledgement.</summary>
        public void SendInfo(ReadOnlySpan<byte> payload)
        {
            var frame = Encode(ControlInfo, _counter, payload);
            for (var attempt = 0; attempt < MaxTries; attempt++)
            {
                _transport.Write(frame);
                try
                {
                    Frame ack = ReadFrame(_transport);
                    // An ACK with the wrong sequence counts as a failed try, and the same frame,
                    // with the same counter, is resent.
                    if (ack.ControlType == ControlAck && ack.Sequence == _counter)
                    {
                        _counter = (byte)((_counter + 1) & 3);
                        return;
                    }
                }
                catch (ProtoException exception) when (exception.Kind == ProtoErrorKind.ChecksumMismatch)
                {
                }
            }

            throw ProtoException.Malformed("packet send not acknowledged");
        }

        /// <summary>Reads the next info packet and acknowledges it, retrying on a corrupt frame.</summary>
        public byte[] ReceiveInfo()
        {
            for (var attempt = 0; attempt < MaxTries; attempt++)
            {
                try
                {
                    Frame frame = ReadFrame(_transport);
                    if (frame.ControlType == ControlInfo)
                    {
                        // The ACK carries the counter before it is advanced, and the counter is
                        // shared by both directions of the session.
                        _transport.Write(Encode(ControlAck, _counter, ReadOnlySpan<byte>.Empty));
                        _counter = (byte)((_counter + 1) & 3);
                        return frame.Info;
                    }
                }
                catch (ProtoException exception) when (exception.Kind == ProtoErrorKind.ChecksumMismatch)
                {
                }
            }

            throw ProtoException.Malformed("no info packet received");
        }
    }
}
