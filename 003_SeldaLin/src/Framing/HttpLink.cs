using System.Globalization;
using System.Text;
using SeldaLin.Engine;
using SeldaLin.Transport;

namespace SeldaLin.Framing;

/// <summary>
/// One complete plain-HTTP exchange over a byte transport.
/// </summary>
public static class HttpLink
{
    /// <summary>
    /// Bounds the status line and headers together.
    /// </summary>
    private const int MaxHeaderBytes = 8 * 1024;

    /// <param name="request">A finished request, written to the transport as it stands.</param>
    public static RawReply Exchange(IByteTransport transport, ReadOnlySpan<byte> request, int maxPayload)
    {
        ArgumentNullException.ThrowIfNull(transport);

        // Nothing that was never asked for may be mistaken for an answer.
        transport.ClearInput();

        // The request is written unchanged; no headers are added here.
        transport.Write(request);

        byte[] head = ReadHead(transport);
        // The wire starts with the head; the body readers append every byte they take.
        var wire = new List<byte>(head);
        var (status, reason) = ParseStatusLine(head);
        IReadOnlyDictionary<string, string> headers = ParseHeaders(head);

        // The body is read even for a refusal, so the wire is whole and a JSON error description
        // can be reported.
        byte[] body = ReadBody(transport, headers, maxPayload, wire);

        if (status != 200) throw StatusFailure(status, reason, headers, body);

        // Header holds the raw head bytes; the whole body is the single record.
        return new RawReply { Header = head, Records = [body], Wire = wire.ToArray() };
    }

    /// <summary>Everything up to and including the empty line that ends it.</summary>
    private static byte[] ReadHead(IByteTransport transport)
    {
        var head = new List<byte>(256);
        var one = new byte[1];
        while (true)
        {
            transport.ReadExact(one);
            head.Add(one[0]);
            int n = head.Count;
            // Only CRLF CRLF ends the head. Bare-LF line endings run on until the size limit.
            bool ended = n >= 4 && head[n - 4] == '\r' && head[n - 3] == '\n' && head[n - 2] == '\r' && head[n - 1] == '\n';
            if (ended) return head.ToArray();
            // Tested after adding, so the failure comes at byte 8193.
            if (n > MaxHeaderBytes) throw ProtoException.TooLong(MaxHeaderBytes);
        }
    }

    private static (int Status, string Reason) ParseStatusLine(byte[] head)
    {
        string text = Encoding.ASCII.GetString(head);
        int eol = text.IndexOf("\r\n", StringComparison.Ordinal);
        string line = eol < 0 ? text : text[..eol];

        // "HTTP/1.0 200 OK" — the reason phrase is advisory, so only the number decides anything.
        string[] parts = line.Split(' ', 3);
        // NumberStyles.None rejects signs and spaces, so "+200" and " 200" are not status codes.
        if (parts.Length < 2 || !parts[0].StartsWith("HTTP/", StringComparison.Ordinal) ||
            !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out int status))
        {
            throw ProtoException.Malformed($"expected an HTTP status line, got \"{Printable(line)}\"");
        }
        // A status line with no reason gives an empty reason.
        return (status, parts.Length > 2 ? parts[2] : string.Empty);
    }

    private static IReadOnlyDictionary<string, string> ParseHeaders(byte[] head)
    {
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string[] lines = Encoding.ASCII.GetString(head).Split("\r\n");
        // Line 0 is the status line; the first empty line ends the headers.
        for (int i = 1; i < lines.Length && lines[i].Length > 0; i++)
        {
            int colon = lines[i].IndexOf(':');
            // Lookup ignores case. A repeated header keeps its last value, and a line with no name
            // before the colon is skipped.
            if (colon > 0) headers[lines[i][..colon].Trim()] = lines[i][(colon + 1)..].Trim();
        }
        return headers;
    }

    /// <summary>
    /// The body of a reply that carries one.
    /// <para>A Content-Length answer is exactly that many bytes; a Transfer-Encoding: chunked one is the
    /// size of each chunk in hex, the bytes, then a CRLF, and a zero-length chunk — no trailer is read.</para>
    /// </summary>
    private static byte[] ReadBody(IByteTransport transport, IReadOnlyDictionary<string, string> headers, int maxPayload, List<byte> wire)
    {
        // Chunked encoding wins over any Content-Length.
        if (headers.TryGetValue("Transfer-Encoding", out string? transfer) &&
            transfer.Contains("chunked", StringComparison.OrdinalIgnoreCase))
        {
            return ReadChunked(transport, maxPayload, wire);
        }

        // A missing or unparseable Content-Length falls through to reading until the link goes
        // quiet.
        if (headers.TryGetValue("Content-Length", out string? length) &&
            int.TryParse(length, NumberStyles.None, CultureInfo.InvariantCulture, out int count))
        {
            if (count > maxPayload) throw ProtoException.TooLong(maxPayload);
            var body = new byte[count];
            // A zero count skips the read.
            if (count > 0) transport.ReadExact(body);
            wire.AddRange(body);
            return body;
        }

        // HTTP/1.0 with neither: the body runs until the connection closes, and on a link that stays up
        // that is a timeout — the caller's time out bounds it.
        return ReadToEnd(transport, maxPayload, wire);
    }

    private static byte[] ReadChunked(IByteTransport transport, int maxPayload, List<byte> wire)
    {
        var body = new List<byte>();
        var one = new byte[1];
        while (true)
        {
            // The size line ends in CRLF and may carry chunk extensions after ';', which are ignored
            // rather than interpreted.
            var size = new List<byte>(8);
            // The size line is read byte by byte up to its CRLF, at most 32 bytes.
            while (size.Count < 2 || size[^2] != '\r' || size[^1] != '\n')
            {
                transport.ReadExact(one);
                size.Add(one[0]);
                wire.Add(one[0]);
                if (size.Count > 32) throw ProtoException.Malformed("chunk size line is not terminated");
            }
            string line = Encoding.ASCII.GetString(size.ToArray()).Trim();
            int extension = line.IndexOf(';');
            if (extension >= 0) line = line[..extension];
            // HexNumber allows no "0x" prefix. "80000000" parses as a negative int, which the next
            // check rejects.
            if (!int.TryParse(line, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int count))
            {
                throw ProtoException.Malformed($"chunk size \"{Printable(line)}\" is not hex");
            }
            if (count < 0) throw ProtoException.Malformed($"chunk size \"{Printable(line)}\" is out of range");
            if (count == 0) break;
            // Written as a subtraction so body.Count + count cannot overflow: with maxPayload 1000
            // and 900 bytes held, a chunk over 100 fails.
            if (count > maxPayload - body.Count) throw ProtoException.TooLong(maxPayload);

            var chunk = new byte[count];
            transport.ReadExact(chunk);
            body.AddRange(chunk);
            wire.AddRange(chunk);
            var ending = new byte[2];
            // The CRLF after each chunk goes on the wire but is not checked.
            transport.ReadExact(ending);
            wire.AddRange(ending);
        }

        // No trailer is read, only the CRLF that closes the last chunk.
        var after = new byte[2];
        // The two bytes after the zero-size line are taken unchecked.
        transport.ReadExact(after);
        wire.AddRange(after);
        return body.ToArray();
    }

    private static byte[] ReadToEnd(IByteTransport transport, int maxPayload, List<byte> wire)
    {
        var body = new List<byte>();
        var one = new byte[1];
        // A body of exactly maxPayload bytes ends by timeout; one byte more throws.
        while (body.Count <= maxPayload)
        {
            try
            {
                transport.ReadExact(one);
            }
            catch (TransportTimeoutException)
            {
                // Here a timeout is the normal end of the body.
                return body.ToArray();
            }
            body.Add(one[0]);
            wire.Add(one[0]);
        }
        throw ProtoException.TooLong(maxPayload);
    }

    /// <summary>
    /// What a refused request comes back as, in the instrument's own words.
    /// <para>
    /// An error description in a JSON body outranks the reason phrase.
    /// </para>
    /// </summary>
    private static ProtoException StatusFailure(int status, string reason, IReadOnlyDictionary<string, string> headers, byte[] body)
    {
        // Without a JSON description the reason phrase is used.
        string answered = ErrorDescription(headers, body) ?? reason;
        // With nothing in words, the detail is just the number, e.g. "503".
        string detail = answered.Length == 0 ? status.ToString(CultureInfo.InvariantCulture) : $"{status} {answered}";
        // Every non-200 status below 500, 2xx and 3xx included, lands here.
        if (status < 500)
        {
            // A reply below the 500 class names a request that was never well formed.
            return ProtoException.Malformed($"the instrument answered HTTP {detail}");
        }
        // A 500-class reply is the instrument refusing this request.
        return new ProtoException(ProtoErrorKind.ExceptionAck,
            IsUnknownCommand(answered) ? "The instrument does not recognise this request (" + detail + ")." : "The instrument says: " + detail,
            null)
        {
            Statement = IsUnknownCommand(answered) ? "not supported by this instrument" : answered
        };
    }

    /// <summary>The instrument's own words for a command it does not know.</summary>
    private static bool IsUnknownCommand(string detail) =>
        detail.Contains("input correct command", StringComparison.OrdinalIgnoreCase);

    /// <summary>The instrument's own words from a refusal's JSON body: the first string after the
    /// "error description" key.</summary>
    private static string? ErrorDescription(IReadOnlyDictionary<string, string> headers, byte[] body)
    {
        if (body.Length == 0 || !headers.TryGetValue("Content-Type", out string? type) ||
            !type.Contains("json", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        string text = Encoding.UTF8.GetString(body);
        int key = text.IndexOf("\"error description\"", StringComparison.OrdinalIgnoreCase);
        if (key < 0) return null;
        // The search starts one past the key, so the next quote opens the value: {"error
        // description": "bad"} gives bad.
        int open = text.IndexOf('"', key + "\"error description\"".Length + 1);
        if (open < 0) return null;
        int shut = text.IndexOf('"', open + 1);
        // With no closing quote there is no description.
        return shut <= open ? null : Printable(text[(open + 1)..shut]);
    }

    private static string Printable(string text)
    {
        var sb = new StringBuilder(Math.Min(text.Length, 120));
        foreach (char c in text)
        {
            // Capped at 120 characters; the ellipsis is added only if more text remains.
            if (sb.Length == 120) { sb.Append('…'); break; }
            // Control characters such as CR and LF become '.', so a message stays on one line.
            sb.Append(char.IsControl(c) ? '.' : c);
        }
        return sb.ToString();
    }
}
