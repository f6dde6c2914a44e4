using SeldaLin.Engine;
using SeldaLin.Transport;

namespace SeldaLin.Framing;

/// <summary>
/// An exchange with a console that ends each answer with a '&gt;' prompt.
/// <para>
/// The answer is split into CR/LF-terminated lines; empty lines and the echo of the command are not records.
/// </para>
/// </summary>
public static class ConsoleLink
{
    private const byte Prompt = (byte)'>';

    public static RawReply Exchange(IByteTransport transport, ReadOnlySpan<byte> command, int maxBytes)
    {
        // Clearing input first keeps leftover bytes from an earlier exchange out of this reply.
        transport.ClearInput();
        transport.Write(command);

        byte[] echoed = command.ToArray();

        // Keep every byte: the reply carries the whole transcript.
        var wire = new List<byte>();
        byte[] one = new byte[1];
        while (true)
        {
            // A timeout ends the reply rather than failing it, so a silent console gives empty
            // records and an empty wire.
            try { transport.ReadExact(one); }
            catch (TransportTimeoutException) { break; }
            wire.Add(one[0]);
            if (one[0] == Prompt) break;
            // The prompt test comes first, so a prompt arriving as byte maxBytes + 1 still ends
            // the reply normally.
            if (wire.Count > maxBytes) throw ProtoException.TooLong(maxBytes);
        }

        return new RawReply { Records = SplitBody(wire, echoed), Wire = wire.ToArray() };
    }

    private static IReadOnlyList<byte[]> SplitBody(List<byte> wire, byte[] command)
    {
        // The closing prompt is not part of any record.
        int end = wire.Count > 0 && wire[^1] == Prompt ? wire.Count - 1 : wire.Count;

        // A line that repeats the command without its CR/LF is the echo and is not a record.
        byte[] echoed = command.Where(b => b != 13 && b != 10).ToArray();

        var records = new List<byte[]>();
        void AddLine(List<byte> candidate)
        {
            // A CR before the LF is dropped, so CR/LF and bare LF lines split the same way.
            int length = candidate.Count > 0 && candidate[^1] == 13 ? candidate.Count - 1 : candidate.Count;
            if (length == 0) return;
            byte[] line = candidate.GetRange(0, length).ToArray();
            if (!line.SequenceEqual(echoed)) records.Add(line);
        }

        var current = new List<byte>();
        for (int i = 0; i < end; i++)
        {
            if (wire[i] == 10) { AddLine(current); current.Clear(); }
            else current.Add(wire[i]);
        }
        // A last line without an LF still counts as a record.
        AddLine(current);
        return records;
    }
}
