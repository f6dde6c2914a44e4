using System.Globalization;
using SeldaLin.Engine;
using SeldaLin.Transport;

namespace SeldaLin.Framing;

/// <summary>
/// A listened result stream: a '#', a line with the hex count of results, then per result six lines,
/// a line with the hex XOR of those six lines, and an empty line.
/// </summary>
public static class HvtListener
{
    private const int LinesPerResult = 6;
    /// <summary>
    /// A line with no LF fails at 201 bytes.
    /// </summary>
    private const int MaxLine = 200;

    /// <summary>XOR of every byte.</summary>
    public static byte XorCrc(ReadOnlySpan<byte> bytes)
    {
        byte crc = 0;
        foreach (byte b in bytes) crc ^= b;
        return crc;
    }

    /// <param name="startTries">How many silent reads before <see cref="ProtoException.ListenTimeout"/>
    /// while waiting for the '#' that opens a result.</param>
    public static RawReply Listen(IByteTransport transport, int startTries, int maxPayload)
    {
        var wire = new List<byte>();
        WaitForHeader(transport, wire, startTries, maxPayload);

        // With no leading hex digits the count is 0, and no results are read.
        int count = (int)LeadingHex(ReadLine(transport, wire));

        var records = new List<byte[]>();
        bool ok = true;
        for (int i = 0; i < count; i++)
        {
            var line = new List<byte>();
            bool complete = true;
            for (int j = 0; j < LinesPerResult; j++)
            {
                // Each line keeps its LF, so the checksum covers the six lines with their LFs.
                try { line.AddRange(ReadLine(transport, wire)); }
                catch (TransportTimeoutException) { complete = false; break; }
                if (wire.Count > maxPayload) throw ProtoException.TooLong(maxPayload);
            }
            // A result cut off by a timeout is not added, and reading stops.
            if (!complete) { ok = false; break; }

            byte[] value = line.ToArray();
            try
            {
                // Only the low byte of the checksum line is compared: "1A3" counts as 0xA3.
                if ((byte)LeadingHex(ReadLine(transport, wire)) != XorCrc(value)) ok = false;
            }
            catch (TransportTimeoutException) { ok = false; }
            // A result with a bad or missing checksum is still kept; ChecksumVerified reports it.
            records.Add(value);

            // The empty line that closes the result.
            try { ReadLine(transport, wire); } catch (TransportTimeoutException) { }
        }
        return new RawReply { Records = records, Wire = wire.ToArray(), ChecksumVerified = ok };
    }

    /// <summary>Wait for the '#' that opens a result.
    /// <para>
    /// Only a read that timed out with nothing received counts as silence; bytes before the '#' are kept
    /// on the wire, and a stream without one still ends at <see cref="ProtoException.TooLong"/>.
    /// </para></summary>
    private static void WaitForHeader(IByteTransport transport, List<byte> wire, int startTries, int maxPayload)
    {
        var one = new byte[1];
        int silences = 0;
        do
        {
            bool received;
            // Here received is true when a byte was read and false when the read timed out empty.
            try { transport.ReadExact(one); received = true; }
            catch (TransportTimeoutException ex) when (ex.Got == 0) { received = false; }

            if (received)
            {
                wire.Add(one[0]);
                if (one[0] == '#') return;
            }
            else if (++silences >= Math.Max(startTries, 1))
            {
                throw ProtoException.ListenTimeout();
            }
        } while (wire.Count <= maxPayload);
        throw ProtoException.TooLong(maxPayload);
    }

    /// <summary>One frame line, its closing LF included.</summary>
    private static byte[] ReadLine(IByteTransport transport, List<byte> wire)
    {
        var line = new List<byte>();
        var one = new byte[1];
        do
        {
            transport.ReadExact(one);
            wire.Add(one[0]);
            line.Add(one[0]);
            if (one[0] == '\n') return line.ToArray();
        } while (line.Count <= MaxLine);
        throw ProtoException.TooLong(MaxLine);
    }

    /// <summary>Hex digits at the start of a line; 0 when there are none.</summary>
    private static uint LeadingHex(byte[] line)
    {
        var hex = new System.Text.StringBuilder();
        foreach (byte b in line)
        {
            // Parsing stops at the first non-hex byte.
            if (!Uri.IsHexDigit((char)b)) break;
            hex.Append((char)b);
        }
        // More than eight digits overflow uint and give 0.
        return hex.Length > 0 && uint.TryParse(hex.ToString(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v)
            ? v
            : 0u;
    }
}
