using System.Text;

using SeldaLin.Engine;
using SeldaLin.Transport;

namespace SeldaLin.Framing;

/// <summary>
/// Finds a command acknowledgement in the byte stream: drop leading garbage, keep a window as
/// wide as the good ack, and test it against the good ack and then the exception ack.
/// </summary>
public static class AckScanner
{
    /// <summary>
    /// Discarded bytes beyond this total give up on the ack.
    /// </summary>
    public const int MaxGarbage = 100;

    public static void FindCommandAck(IByteTransport transport, AckSpec ack)
    {
        // Replies with any other kind of ack are not scanned at all.
        if (ack is not AckSpec.Chars chars)
        {
            return;
        }

        var expected = chars.Good;
        var exception = chars.Exception;
        int width = expected.Length;

        int garbage = 0;
        var window = new List<byte>(width);
        var one = new byte[1];

        while (true)
        {
            while (window.Count < width)
            {
                transport.ReadExact(one);
                window.Add(one[0]);
            }

            bool firstMatches = Array.IndexOf(chars.First, window[0]) >= 0;
            // A one-byte ack only needs its first byte to be a plausible lead-in.
            bool secondMatches = width < 2 || Array.IndexOf(chars.Second, window[1]) >= 0;
            if (firstMatches && secondMatches)
            {
                if (Matches(window, expected))
                {
                    return;
                }

                if (Matches(window, exception))
                {
                    throw ProtoException.ExceptionAck(Encoding.ASCII.GetString(exception));
                }

                // A window whose first two bytes look like an ack but that matches neither ack is
                // reported, not skipped.
                throw ProtoException.AckMismatch(
                    Encoding.ASCII.GetString(window.ToArray()),
                    Encoding.ASCII.GetString(expected),
                    Encoding.ASCII.GetString(exception));
            }

            // Advance to the next plausible first byte, so a shifted ack is tried before any
            // byte is given up on.
            int drop = window.Count;
            // The scan starts at 1, so at least one byte is always dropped and the loop keeps
            // moving.
            for (int i = 1; i < window.Count; i++)
            {
                if (Array.IndexOf(chars.First, window[i]) >= 0)
                {
                    drop = i;
                    break;
                }
            }

            garbage += drop;
            if (garbage > MaxGarbage)
            {
                // Input is discarded before the throw, so the next command does not read the
                // leftover garbage.
                transport.ClearInput();
                throw ProtoException.AckNotFound(MaxGarbage);
            }

            window.RemoveRange(0, drop);
        }
    }

    private static bool Matches(List<byte> window, byte[] expected)
    {
        if (window.Count != expected.Length)
        {
            return false;
        }

        for (int i = 0; i < expected.Length; i++)
        {
            if (window[i] != expected[i])
            {
                return false;
            }
        }

        return true;
    }
}
