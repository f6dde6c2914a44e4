/*
 * Runs one instrument command over a byte transport and returns its raw reply. Execute checks its
 * arguments and times the exchange. Exchange sleeps the pacing gap, then either hands the command
 * to a dedicated link or runs the generic path: clear input, write, match the ack, check an
 * optional prefix, read the record count, read the header and records, and verify an optional
 * trailing checksum. Each byte the generic path reads after the ack is appended in arrival order
 * to one wire list, which becomes the reply's Wire. ReadRecordCount can produce an extra checksum
 * seed from the count bytes, which VerifyChecksum adds to the configured seed.
 */
using System.Text;
using SeldaLin.Framing;
using SeldaLin.Primitives;
using SeldaLin.Transport;

namespace SeldaLin.Engine;

/// <summary>Executes wire commands over an injected transport and clock.</summary>
public static class CommandEngine
{
    /// <summary>
    /// Runs one command. Paces by the driver's gap, emits the command bytes, matches the ack,
    /// checks an optional reply prefix, reads the record count, reads the header and each record,
    /// then verifies the checksum over header plus records.
    /// </summary>
    /// <param name="transport">Owned byte transport.</param>
    /// <param name="clock">Clock used for paced waits.</param>
    /// <param name="spec">Command descriptor.</param>
    /// <param name="pacingGap">Driver inter-command gap.</param>
    /// <returns>The raw reply.</returns>
    public static RawReply Execute(IByteTransport transport, IClock clock, CmdSpec spec, TimeSpan pacingGap)
    {
        ArgumentNullException.ThrowIfNull(transport);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(spec);
        // Elapsed is measured from before the pacing sleep to after the whole exchange, so it
        // covers this command alone, pacing included.
        var started = clock.Elapsed;
        // The with expression copies the reply from Exchange with Elapsed replaced. If Exchange
        // throws, no elapsed time is recorded.
        return Exchange(transport, clock, spec, pacingGap) with { Elapsed = clock.Elapsed - started };
    }

    private static RawReply Exchange(IByteTransport transport, IClock clock, CmdSpec spec, TimeSpan pacingGap)
    {
        // The pacing sleep comes before every payload kind, including those handled by the
        // dedicated links below.
        clock.Sleep(pacingGap);
        switch (spec.Payload)
        {
            case PayloadKind.Packet packet:
                return ExecutePacket(transport, spec, packet);
            case PayloadKind.Console:
                return ConsoleLink.Exchange(transport, spec.Command.Span, spec.MaxPayload);
            case PayloadKind.HvtListen listen:
                return HvtListener.Listen(transport, listen.StartTries, spec.MaxPayload);
            case PayloadKind.LineListen line:
                return LineListener.Listen(transport, clock, line.StartTries, line.MaxLines, spec.MaxPayload);
            case PayloadKind.ChecksumFrame frame:
                return ChecksumFrameLink.Exchange(transport, spec.Command.Span, frame.FixedLength, spec.MaxPayload);
            case PayloadKind.Http:
                return HttpLink.Exchange(transport, spec.Command.Span, spec.MaxPayload);
            case PayloadKind.HidPacket:
            {
                var (ack, body) = HidPacketLink.Exchange(transport, spec.Command.Span, spec.MaxPayload);
                // Only the ack byte '0' counts as success. Any other byte is raised as an
                // exception ack carrying that character.
                if (ack != (byte)'0')
                {
                    throw ProtoException.ExceptionAck(((char)ack).ToString());
                }

                // The HID body serves as both the single record and the wire copy. No checksum is
                // marked as verified.
                return new RawReply { Records = [body], Wire = body };
            }
        }

        // Dropping pending input before the write keeps leftover bytes from an earlier exchange
        // out of the ack scan and the reply.
        transport.ClearInput();
        transport.Write(spec.Command.Span);
        AckScanner.FindCommandAck(transport, spec.Ack);
        var wire = new List<byte>();
        // This stays 0 unless ReadRecordCount folds the autocount bytes into the checksum.
        var checksumSeedExtra = 0u;

        // A reply with no fixed count and no autocount is complete once acknowledged.
        if (spec.FixedCount == 0 && spec.Autocount is Autocount.NoAutocount)
        {
            // This returns an empty reply without reading a prefix or a checksum, even when the
            // spec declares one.
            return new RawReply();
        }

        if (spec.CommandPrefix.Length != 0)
        {
            var prefix = new byte[spec.CommandPrefix.Length];
            transport.ReadExact(prefix);
            // Prefix bytes go into the wire before they are compared, but they are not part of the
            // checksummed data.
            wire.AddRange(prefix);
            if (!prefix.SequenceEqual(spec.CommandPrefix))
            {
                throw ProtoException.PrefixMismatch(Encoding.ASCII.GetString(prefix), Encoding.ASCII.GetString(spec.CommandPrefix));
            }
        }

        var count = ReadRecordCount(transport, spec, wire, ref checksumSeedExtra);
        var header = Array.Empty<byte>();
        var records = new List<byte[]>();
        var payload = 0;

        switch (spec.Payload)
        {
            case PayloadKind.Binary binary:
            {
                if (spec.BinaryHeaderSize > 0)
                {
                    header = new byte[spec.BinaryHeaderSize];
                    transport.ReadExact(header);
                    wire.AddRange(header);
                    // The payload counter starts with the header, so MaxPayload bounds header plus
                    // records. For example, with a 4-byte header, 10-byte records and MaxPayload
                    // 30, payload reaches 24 after two records. The third record pushes it to 34,
                    // which throws before that record is read.
                    payload += header.Length;
                }

                for (var index = 0; index < count; index++)
                {
                    payload += binary.RecordSize;
                    if (payload > spec.MaxPayload)
                    {
                        throw ProtoException.TooLong(spec.MaxPayload);
                    }

                    var record = new byte[binary.RecordSize];
                    transport.ReadExact(record);
                    wire.AddRange(record);
                    records.Add(record);
                }

                break;
            }

            case PayloadKind.Delimited delimited:
            {
                var single = new byte[1];
                // At least one record is read, even when the count is 0.
                for (var index = 0; index < Math.Max(count, 1); index++)
                {
                    var record = new List<byte>();
                    while (true) // read until the delimiter byte
                    {
                        transport.ReadExact(single);
                        record.Add(single[0]);
                        // The delimiter byte stays at the end of the record.
                        if (single[0] == delimited.Delimiter)
                        {
                            break;
                        }

                        // The bound is checked per record and only after a non-delimiter byte.
                        // With MaxPayload 8, a ninth non-delimiter byte throws, but a delimiter in
                        // ninth place ends a 9-byte record.
                        if (record.Count > spec.MaxPayload)
                        {
                            throw ProtoException.TooLong(spec.MaxPayload);
                        }
                    }

                    wire.AddRange(record);
                    payload += record.Count;
                    records.Add(record.ToArray());
                }

                break;
            }

            case PayloadKind.NoPayload:
                break;
            default:
                // Every other kind has already returned from the first switch, so reaching this
                // line means a kind neither switch handles.
                throw new InvalidOperationException($"Payload kind {spec.Payload.GetType().Name} is handled before this point.");
        }

        var checksumChecked = false;
        if (spec.Checksum is ChecksumSpec.Some checksum)
        {
            // The checksum bytes are read from the stream after the last record.
            VerifyChecksum(transport, spec, checksum, header, records, wire, checksumSeedExtra);
            checksumChecked = true;
        }

        return new RawReply { Header = header, Records = records, Wire = [.. wire], ChecksumVerified = checksumChecked };
    }

    private static int ReadRecordCount(IByteTransport transport, CmdSpec spec, List<byte> wire, ref uint checksumSeedExtra)
    {
        // Only binary and hex-nibble autocounts read count bytes. Any other autocount falls back
        // to FixedCount.
        var autocountSize = spec.Autocount switch
        {
            Autocount.Binary binary => binary.Size,
            Autocount.HexNibble hex => hex.Size,
            _ => 0,
        };
        if (autocountSize == 0)
        {
            return spec.FixedCount;
        }

        var text = new byte[autocountSize];
        transport.ReadExact(text);
        wire.AddRange(text);
        if (spec.Checksum is ChecksumSpec.Some cs && cs.IncludeAutocount)
        {
            // For CRC-16 the extra value is the CRC after the count bytes minus the seed, computed
            // with unchecked wrap. VerifyChecksum adds the seed back, so the CRC resumes from the
            // state after the count. For additive sums the extra value is the byte sum; count
            // bytes 0x01 and 0x02 add 3 to the seed.
            checksumSeedExtra = cs.Kind == ChecksumKind.Crc16
                ? unchecked(Checksums.Crc16((ushort)cs.Seed, text) - cs.Seed)
                : text.Aggregate(0u, (sum, value) => sum + value);
        }

        // How the count bytes are interpreted depends on the autocount kind and the byte order.
        return AutocountParser.Parse(spec.Autocount, spec.ByteOrder, text);
    }

    private static void VerifyChecksum(
        IByteTransport transport,
        CmdSpec spec,
        ChecksumSpec.Some checksum,
        byte[] header,
        List<byte[]> records,
        List<byte> wire,
        uint checksumSeedExtra)
    {
        var raw = new byte[checksum.Size];
        transport.ReadExact(raw);
        wire.AddRange(raw);
        uint stored;
        if (checksum.Kind == ChecksumKind.AdditiveHexNibble)
        {
            // The hex-nibble sum is always little-endian; a reverse-ordered transaction swaps the
            // hex pairs first.
            var hex = (byte[])raw.Clone();
            if (spec.ByteOrder == ByteOrder.Reverse && hex.Length >= 4)
            {
                // Each full group of four hex characters swaps its two pairs, so ABCD becomes
                // CDAB. Trailing characters that do not fill a group stay in place.
                for (var index = 0; index + 3 < hex.Length; index += 4)
                {
                    (hex[index], hex[index + 1], hex[index + 2], hex[index + 3]) =
                        (hex[index + 2], hex[index + 3], hex[index], hex[index + 1]);
                }
            }

            // Because the pairs were already swapped, the decoded bytes are read without reversal.
            stored = Checksums.LittleEndianValue(Checksums.DecodeHexNibbles(hex), reverse: false);
        }
        else
        {
            // The stored checksum is read little-endian; the reverse order swaps each byte pair
            // first.
            stored = Checksums.LittleEndianValue(raw, reverse: spec.ByteOrder == ByteOrder.Reverse);
        }

        // The covered data is only header plus records. Prefix and checksum bytes are excluded,
        // and count bytes enter only through the seed extra.
        var covered = header.Concat(records.SelectMany(r => r)).ToArray();
        var seed = checksum.Seed + checksumSeedExtra;
        var computed = checksum.Kind switch
        {
            ChecksumKind.Crc16 => Checksums.Crc16((ushort)seed, covered),
            ChecksumKind.AdditiveBinary => Checksums.Truncate(Checksums.Additive(seed, covered), checksum.Size),
            ChecksumKind.AdditiveHexNibble => Checksums.Truncate(Checksums.Additive(seed, covered), checksum.Size / 2),
            _ => throw ProtoException.Malformed($"unknown checksum kind {checksum.Kind}"),
        };
        if (computed != stored)
        {
            throw ProtoException.ChecksumMismatch(computed, stored);
        }
    }

    private static RawReply ExecutePacket(IByteTransport transport, CmdSpec spec, PayloadKind.Packet packet)
    {
        var payloads = PacketLink.Exchange(transport, spec.Command.Span, packet.TillEof, spec.MaxPayload, packet.Dialect);
        // In the Wizard725 dialect the ack travels inside the data packets rather than in a
        // separate leading packet.
        if (packet.Dialect == PacketDialect.Wizard725)
        {
            // In this dialect the ack code and CR lead the flattened reply, ahead of the body.
            var flat = payloads.SelectMany(p => p).ToArray();
            // A leading '0' followed by CR is success, and everything after those two bytes
            // becomes the single record. '2' or '5' is an exception ack, and anything else is
            // malformed.
            if (flat.Length >= 2 && flat[0] == (byte)'0' && flat[1] == 0x0d)
            {
                return new RawReply { Records = [flat[2..]], Wire = flat, ChecksumVerified = true };
            }

            if (flat.Length >= 1 && (flat[0] == (byte)'2' || flat[0] == (byte)'5'))
            {
                throw ProtoException.ExceptionAck(((char)flat[0]).ToString());
            }

            throw ProtoException.Malformed("packet reply missing deferred ack");
        }

        // In other dialects the first packet carries only the ack code.
        if (payloads.Count == 0)
        {
            throw ProtoException.Malformed("wizard reply had no packets");
        }

        var ackPacket = payloads[0];
        if (ackPacket.Length == 0)
        {
            throw ProtoException.Malformed("wizard reply missing ack packet");
        }

        var code = ackPacket[0];
        // Codes '1' through '6' are exception acks, '0' is success, and any other byte is
        // malformed.
        if (code >= (byte)'1' && code <= (byte)'6')
        {
            throw ProtoException.ExceptionAck(((char)ackPacket[0]).ToString());
        }

        if (ackPacket[0] != (byte)'0')
        {
            throw ProtoException.Malformed("wizard reply missing ack packet");
        }

        var body = payloads.Skip(1).ToArray();
        // Each remaining packet becomes one record, while Wire includes the ack packet as well.
        // ChecksumVerified is true because ReadFrame has already checked each frame's CRC.
        return new RawReply { Records = body, Wire = payloads.SelectMany(p => p).ToArray(), ChecksumVerified = true };
    }
}
