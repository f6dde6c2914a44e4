/*
 * Checks that only the --diagnostics argument turns diagnostics on, and that with the session log
 * enabled a session's header, wire traffic and outcome are written to a file that SessionLogFile
 * can read back. The same test purges old logs from a temporary folder, then shows that with
 * diagnostics off SessionLog.Open returns null. Each instance owns its folder, and Dispose resets
 * SessionLog.IsEnabled before deleting it.
 */
using DataDownloader.Services.Logging;
using DataDownloader.Utilities;
using SeldaLin.Transport;

namespace DataDownloader.Tests;

/// <summary>
/// Diagnostics mode as App.OnStartup sets it up from the command line, and the session log it turns on. The tests
/// that change <see cref="SessionLog.IsEnabled"/> share one collection, so they never run side by side.
/// </summary>
[Collection(nameof(SessionLog))]
public sealed class DiagnosticsTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("sessionlog-").FullName;

    public void Dispose()
    {
        // IsEnabled is static, so it is set back to what an argument-free start gives before the
        // next test in the collection runs.
        SessionLog.IsEnabled = StartupOptions.None.Diagnostics;
        Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public void Only_the_diagnostics_flag_turns_diagnostics_on()
    {
        // Matching ignores case, and the flag must be one whole argument, so "--verbose
        // diagnostics" does not count.
        Assert.True(StartupOptions.Parse(["--DIAGNOSTICS"]).Diagnostics);
        Assert.False(StartupOptions.Parse(["--verbose", "diagnostics"]).Diagnostics);
        Assert.False(StartupOptions.Parse([]).Diagnostics);
    }

    [Fact]
    public void In_diagnostics_mode_a_session_is_logged_with_its_wire_and_old_logs_are_purged()
    {
        SessionLog.IsEnabled = StartupOptions.Parse(["--diagnostics"]).Diagnostics;
        // Named in the session-log pattern with an old stamp, so the purge takes it; notes.log
        // does not fit the pattern and is kept.
        string stale = Path.Combine(_folder, "20200101-000000__Old_meter.log");
        string foreign = Path.Combine(_folder, "notes.log");
        File.WriteAllText(stale, "");
        File.WriteAllText(foreign, "");

        string path;
        using (var log = SessionLog.Open("Logger 9000", _folder))
        {
            Assert.NotNull(log);
            path = log.Path!;
            log.Header(AppVersion.Display, "Logger 9000", [("Port", "COM3: 9600, 8, N, 1")]);
            // Each call through the capture is passed to log.Wire, so ClearInput, the write and
            // the reads below reach the log file.
            using var capture = new CaptureTransport(new ScriptedTransport("OK1234"u8.ToArray())) { OnEvent = log.Wire };
            capture.ClearInput();
            capture.Write("ID\r"u8);
            // The reply is read as 2 bytes, then 4, yet the log holds it as a single RX line.
            capture.ReadExact(new byte[2]);
            capture.ReadExact(new byte[4]);
            log.Finished("Complete", _folder);
        }

        string text = File.ReadAllText(path);
        Assert.Contains("input buffer cleared", text);
        Assert.Contains("TX   49 44 0D", text);
        // The two pieces of the reply are written as one block.
        Assert.Single(text.Split('\n'), line => line.Contains("RX   4F 4B 31 32 33 34"));
        var listed = SessionLogFile.FromPath(path);
        listed.Refresh();
        Assert.Equal(("Logger 9000", "Complete"), (listed.Instrument, listed.Outcome));

        // Purge removes only the old file and returns 1; the log just written and notes.log
        // remain.
        Assert.Equal(1, SessionLogCatalog.Purge(SessionLogCatalog.RetentionPeriod, folder: _folder));
        Assert.Equal([path, foreign], SessionLogCatalog.ListPaths(_folder).Order());

        SessionLog.IsEnabled = StartupOptions.None.Diagnostics;
        Assert.Null(SessionLog.Open("Logger 9000", _folder));
    }
}
