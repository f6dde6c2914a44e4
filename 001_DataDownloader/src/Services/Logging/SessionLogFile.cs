using System.Globalization;
using System.IO;
using System.Text;
using DataDownloader.Utilities;

namespace DataDownloader.Services.Logging;

/// <summary>
/// One session log as the dialog that shows them sees it: where it is, when it began,
/// what it was about, and how it ended.
/// </summary>
/// <remarks>
/// The instrument is read from the log's first lines, and the outcome from the
/// <c>Finished</c> line among its last bytes.
/// </remarks>
public sealed class SessionLogFile : ObservableObject
{
    /// <summary>A log nothing has ended in: the session that wrote it has not finished.</summary>
    public const string Running = "Running…";

    private const int HeaderLinesRead = 12;
    private const int TailBytesRead = 512;

    private string _instrument;
    private string _outcome = Running;

    private SessionLogFile(string path, DateTime startedAt, string instrument)
    {
        Path = path;
        StartedAt = startedAt;
        _instrument = instrument;
    }

    /// <summary>Where the log is.</summary>
    public string Path { get; }

    /// <summary>The file's name on its own, which is what is shown in a list of them.</summary>
    public string FileName => System.IO.Path.GetFileName(Path);

    /// <summary>When the session that wrote it began.</summary>
    public DateTime StartedAt { get; }

    /// <summary>The start time as shown in the list.</summary>
    public string StartedAtDisplay => StartedAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.CurrentCulture);

    /// <summary>What the session was about. Re-read by <see cref="Refresh"/>.</summary>
    public string Instrument
    {
        get => _instrument;
        private set => SetProperty(ref _instrument, value);
    }

    /// <summary>How the session ended, or <see cref="Running"/> while it has not.</summary>
    public string Outcome
    {
        get => _outcome;
        private set => SetProperty(ref _outcome, value);
    }

    /// <summary>A line naming the session, when it began and how it ended.</summary>
    public override string ToString() => $"{StartedAtDisplay} — {Instrument} — {Outcome}";

    /// <summary>
    /// Reads a session log's name without opening it: what instrument it is about, and
    /// when its session began.
    /// </summary>
    /// <remarks>
    /// A name that cannot be parsed is described from the file instead: its last write
    /// time and its name without the extension.
    /// </remarks>
    /// <exception cref="ArgumentException"><paramref name="path"/> is null, empty or white space.</exception>
    public static SessionLogFile FromPath(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        string fileName = System.IO.Path.GetFileName(path);
        if (SessionLogName.TryParse(fileName, out DateTime startedAt, out string instrument))
        {
            return new SessionLogFile(path, startedAt, instrument);
        }

        DateTime whenItChanged;
        try
        {
            // GetLastWriteTime gives a default far-past time rather than throwing for a missing
            // file.
            whenItChanged = File.GetLastWriteTime(path);
        }
        catch (IOException)
        {
            whenItChanged = DateTime.MinValue;
        }

        return new SessionLogFile(path, whenItChanged, System.IO.Path.GetFileNameWithoutExtension(fileName));
    }

    /// <summary>
    /// Reads the instrument and how the session ended from the log itself.
    /// </summary>
    public void Refresh()
    {
        try
        {
            using var stream = new FileStream(Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            ReadHeader(stream);
            ReadOutcome(stream);
        }
        // A log that cannot be opened is simply described from its name.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>Everything in a session log, for showing to its reader.</summary>
    /// <returns>Every line, read to the end.</returns>
    public static string ReadAll(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    private void ReadHeader(FileStream stream)
    {
        // leaveOpen keeps the stream usable for the tail read; the reader's buffering moves the
        // stream position, which ReadOutcome resets by seeking.
        var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: -1, leaveOpen: true);
        for (int read = 0; read < HeaderLinesRead; read++)
        {
            string? line = reader.ReadLine();
            if (line is null)
            {
                return;
            }

            // Matches the Field layout in SessionLog, which pads "Instrument" to twelve
            // characters, so trimming leaves just the value.
            if (line.StartsWith("Instrument", StringComparison.Ordinal))
            {
                string named = line[("Instrument".Length)..].Trim();
                if (named.Length > 0)
                {
                    Instrument = named;
                }

                return;
            }
        }
    }

    private void ReadOutcome(FileStream stream)
    {
        if (stream.Length == 0)
        {
            return;
        }

        // Only the last 512 bytes are read, so a Finished line must end within them; a cut at the
        // start may split a UTF-8 character, which only spoils the first partial line.
        long from = Math.Max(0, stream.Length - TailBytesRead);
        stream.Seek(from, SeekOrigin.Begin);

        var buffer = new byte[stream.Length - from];
        int read = stream.Read(buffer, 0, buffer.Length);

        foreach (string line in Encoding.UTF8.GetString(buffer, 0, read).Split('\n'))
        {
            if (line.StartsWith("Finished", StringComparison.Ordinal))
            {
                // The last dash is taken so a dash inside the time part never splits the outcome;
                // an outcome containing the dash keeps only its last part.
                int separator = line.LastIndexOf('—');
                // Lines still carry a trailing '\r' on Windows; Trim removes it.
                Outcome = (separator < 0 ? line[("Finished".Length)..] : line[(separator + 1)..]).Trim();
                return;
            }
        }

        // Written on the way out of the session, so one still running - or one that
        // never reached the end - has no such line.
        Outcome = Running;
    }
}
