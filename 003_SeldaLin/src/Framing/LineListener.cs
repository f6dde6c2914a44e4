using SeldaLin.Engine;
using SeldaLin.Transport;

namespace SeldaLin.Framing;

/// <summary>
/// A listened stream of lines, each ending in LF; a CR before the LF is dropped and blank lines are skipped.
/// </summary>
public static class LineListener
{
    /// <param name="startTries">How many silent reads, before any line has come, end the listen.</param>
    /// <param name="maxLines">End the record after this many lines, for a capture with no end.</param>
    public static RawReply Listen(IByteTransport transport, IClock clock, int startTries, int maxLines, int maxPayload)
    {
        ArgumentNullException.ThrowIfNull(transport);
        ArgumentNullException.ThrowIfNull(clock);

        var wire = new List<byte>();
        var records = new List<byte[]>();
        var current = new List<byte>();
        int strike = 0;
        bool overLong = false;

        void CompleteLine()
        {
            var line = current;
            // A fresh list is started, so the completed line can be trimmed and copied.
            current = [];
            if (line.Count > 0 && line[^1] == '\r') line.RemoveAt(line.Count - 1);
            if (line.Count == 0) return; // a blank line is not a measurement frame
            records.Add(line.ToArray());
        }

        // maxLines bounds a capture that never goes quiet.
        while (records.Count < maxLines)
        {
            // A run is also bounded by cancellation.
            if (clock.CancelRequested) break;

            byte value;
            try
            {
                value = ReadByte(transport, wire);
            }
            catch (TransportTimeoutException)
            {
                // Strikes bound silence before any line has come; once lines are flowing a quiet
                // patch is the gap between sentences, not the end of the stream.
                if (records.Count == 0 && ++strike >= startTries)
                {
                    throw new ProtoException(ProtoErrorKind.NoData,
                        "The receiver did not send anything. Check that it is switched on, that it is paired, and that it is in a mode that logs positions.", null);
                }
                continue;
            }

            if (value == '\n')
            {
                if (!overLong) CompleteLine();
                overLong = false;
                continue;
            }

            if (overLong) continue;
            current.Add(value);
            // An over-long line is dropped whole: its bytes up to the next LF are skipped too.
            if (current.Count > maxPayload) { current.Clear(); overLong = true; }
        }

        // Cancellation before any complete line ends here as NoData.
        if (records.Count == 0)
        {
            throw new ProtoException(ProtoErrorKind.NoData, "Capture stopped before the receiver sent a complete position line.", null);
        }

        // No checksum is checked in this stream.
        return new RawReply { Records = records, Wire = wire.ToArray(), ChecksumVerified = false };
    }

    private static byte ReadByte(IByteTransport transport, List<byte> wire)
    {
        var one = new byte[1];
        transport.ReadExact(one);
        wire.Add(one[0]);
        return one[0];
    }
}
