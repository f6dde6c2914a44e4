using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using SeldaLin.Output;
using SeldaLin.Transport;

namespace DataDownloader.Services.Logging;

/// <summary>
/// A plain-text log of one scan or download: what was being connected to, every
/// byte moved and every port event, and how it finished.
///
/// <para>
/// Each line is stamped with a time of day. Received bytes are held until something
/// else is logged and are then written as one <see cref="HexDump"/> block, stamped
/// with the time their first piece arrived.
/// </para>
/// </summary>
public sealed class SessionLog : IDisposable
{
    /// <summary>
    /// Whether sessions are logged at all. When off, <see cref="Open"/> returns nothing.
    /// </summary>
    public static bool IsEnabled
    {
        get;
        set;
    } = true;

    private static readonly string Rule = new('-', 78);

    private readonly object _gate = new();
    private readonly StreamWriter _writer;
    private readonly DateTime _startedAt;
    private readonly List<byte> _received = [];
    private long _receivedAtMs;
    private bool _disposed;

    private SessionLog(StreamWriter writer, string path, DateTime startedAt)
    {
        _writer = writer;
        _startedAt = startedAt;
        Path = path;
    }

    /// <summary>
    /// Where the log is being written.
    /// </summary>
    public string? Path
    {
        get;
    }

    /// <summary>
    /// Opens a log for one session, or returns <c>null</c> if none could be made --
    /// logging is a record of the session, never a way to fail it.
    /// </summary>
    /// <param name="instrument">The instrument the session is about.</param>
    /// <param name="folder">Where to write it; defaults to the application's.</param>
    /// <remarks>
    /// Callers must treat the result as possibly absent: a session has to succeed when
    /// the log cannot be written (permissions, a full disk, or
    /// <see cref="IsEnabled"/> turned off).
    /// </remarks>
    public static SessionLog? Open(string instrument, string? folder = null)
    {
        if (!IsEnabled)
        {
            return null;
        }

        DateTime startedAt = DateTime.Now;
        try
        {
            if (string.IsNullOrWhiteSpace(folder))
            {
                folder = SessionLogPaths.Folder;
            }

            Directory.CreateDirectory(folder);

            string path = UniquePath(folder, startedAt, instrument);
            // CreateNew makes an existing file an IOException, so a name collision returns null
            // instead of overwriting another session's log; ReadWrite sharing lets the catalog
            // read the log while it is still being written.
            var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.ReadWrite);
            var writer = new StreamWriter(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false))
            {
                AutoFlush = true,
            };
            return new SessionLog(writer, path, startedAt);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // Any other exception type still propagates to the caller.
            return null;
        }
    }

    /// <summary>
    /// Writes what the session is before any of it runs: the build, the instrument,
    /// and everything that decides how it was being talked to.
    /// </summary>
    /// <param name="details">
    /// Everything else worth writing down before the exchange starts, as label and value.
    /// </param>
    public void Header(string appVersion, string instrument, IEnumerable<(string Label, string Value)> details)
    {
        var text = new StringBuilder();
        text.AppendLine($"Selmetra Data Downloader {appVersion} — session log");
        text.AppendLine(Field("Started", _startedAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)));
        text.AppendLine(Field("Instrument", instrument));

        foreach ((string label, string value) in details)
        {
            text.AppendLine(Field(label, value));
        }

        text.Append(Rule);
        Write(text.ToString());
    }

    /// <summary>Writes one moment of a session: a port being opened, a scan probe, a pause, a result.</summary>
    /// <param name="message">What happened, as it should read in the log.</param>
    public void Line(string message)
    {
        Write(Stamp(DateTime.Now) + "  " + message);
    }

    /// <summary>Writes a line led by a short upper-case tag.</summary>
    public void Event(string tag, string message)
    {
        // The tag is padded to six characters so messages line up; a longer tag pushes its message
        // right.
        Line($"{tag.ToUpperInvariant(),-6} {message}");
    }

    /// <summary>
    /// Records why the session failed, with its type kept beside the message: a
    /// <see cref="TimeoutException"/> and a protocol error can say the
    /// same words about very different states, and the type is what tells them apart.
    /// </summary>
    public void Error(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        Line($"ERROR  [{exception.GetType().Name}] {exception.Message}");
    }

    /// <summary>
    /// Records one of a port's own observations: bytes moved, its input buffer
    /// flushed, or its baud rate changed.
    /// </summary>
    public void Wire(CaptureEvent captured)
    {
        ArgumentNullException.ThrowIfNull(captured);

        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            // An empty hex string gives no bytes, so a port event carrying no data never parses
            // hex.
            byte[] bytes = captured.BytesHex.Length == 0 ? [] : WireCapture.FromHex(captured.BytesHex);

            // Received bytes held so far are written first, unless this is more of them
            // without a note.
            if (captured.Dir != CaptureDirection.Rx || captured.Note is { Length: > 0 })
            {
                FlushReceived();
            }

            // A baud event's note is written by its own case below, so it is not written twice.
            if (captured.Note is { Length: > 0 } note && captured.Dir != CaptureDirection.Baud)
            {
                WriteLocked(Offset(captured.TMs) + "  >>   " + note);
            }

            switch (captured.Dir)
            {
                case CaptureDirection.Clear:
                    WriteLocked(Offset(captured.TMs) + "  --   input buffer cleared");
                    break;

                case CaptureDirection.Baud:
                    WriteLocked(Offset(captured.TMs) + "  --   " + (captured.Note ?? "baud changed"));
                    break;

                default:
                    if (bytes.Length == 0)
                    {
                        break;
                    }

                    if (captured.Dir == CaptureDirection.Rx)
                    {
                        // Held until something else is logged, so a reply that arrives
                        // in pieces is written as one block at its first piece's time.
                        if (_received.Count == 0)
                        {
                            // Only the first piece's time is kept; later pieces extend the block
                            // without moving its stamp.
                            _receivedAtMs = captured.TMs;
                        }

                        _received.AddRange(bytes);
                    }
                    else
                    {
                        WriteLocked(Block("TX", captured.TMs, bytes));
                    }

                    break;
            }
        }
    }

    private void FlushReceived()
    {
        if (_received.Count == 0)
        {
            return;
        }

        byte[] bytes = [.. _received];
        _received.Clear();
        WriteLocked(Block("RX", _receivedAtMs, bytes));
    }

    private string Block(string tag, long atMs, byte[] bytes)
    {
        string at = Offset(atMs);
        return string.Join(Environment.NewLine, HexDump.Rows(bytes, at, tag));
    }

    /// <summary>Closes the log out, recording what the session ended with.</summary>
    /// <param name="outcome">What the session came to, as it should read in the log.</param>
    /// <param name="savedTo">Where a download's files were written, if there were any.</param>
    public void Finished(string outcome, string? savedTo = null)
    {
        var text = new StringBuilder();
        text.AppendLine(Rule);
        text.AppendLine(Field(
            "Finished",
            DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "  —  " + outcome));

        if (savedTo is { Length: > 0 })
        {
            text.AppendLine(Field("Saved to", savedTo));
        }

        Write(text.ToString().TrimEnd());
    }

    /// <summary>Closes the log and releases the file. Safe to call more than once.</summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            // Flushed before marking disposed, since writes after that point are dropped.
            FlushReceived();
            _disposed = true;
            try
            {
                _writer.Dispose();
            }
            catch (IOException)
            {
            }
        }
    }

    private void Write(string line)
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            // Any held received bytes are written first so the log stays in the order events
            // happened.
            FlushReceived();
            WriteLocked(line);
        }
    }

    private void WriteLocked(string line)
    {
        // Losing a line is acceptable; losing the session because the log could not
        // be written to is not, so a write that fails ends the log quietly.
        try
        {
            _writer.WriteLine(line);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            // After a failed write the log is treated as closed, so every later write returns at
            // once.
            _disposed = true;
        }
    }

    private static string Field(string label, string value) =>
        $"{label,-12}{value}";

    private static string Stamp(DateTime at) =>
        at.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture);

    /// <summary>
    /// A wire capture's time, given in milliseconds from the start of the session,
    /// as a time of day.
    /// </summary>
    private string Offset(long milliseconds) => Stamp(_startedAt.AddMilliseconds(milliseconds));

    /// <summary>A file that does not exist yet.</summary>
    private static string UniquePath(string folder, DateTime startedAt, string instrument)
    {
        string name = SessionLogName.Build(startedAt, instrument);
        string path = System.IO.Path.Combine(folder, name);

        // Tries -2 through -99; if all are taken, the last candidate is returned and CreateNew
        // then fails, which Open turns into null.
        for (int taken = 2; System.IO.File.Exists(path) && taken < 100; taken++)
        {
            string stem = System.IO.Path.GetFileNameWithoutExtension(name);
            path = System.IO.Path.Combine(folder, $"{stem}-{taken}.log");
        }

        return path;
    }
}
