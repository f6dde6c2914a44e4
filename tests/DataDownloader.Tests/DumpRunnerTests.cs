/*
 * Runs full downloads from the simulated serial logger the way the SerialDump page does, through
 * the Dump helper. Each test checks some of the output folder, CSV files, metadata, wire capture
 * and activity reports. The constructor stocks the instrument with settings, 40 stored readings
 * and a live reading, and wraps it in an InstrumentLink that can drop replies. Dump identifies
 * first and only then sets LoseReplies, so lost replies fall on the first dump step, the settings.
 * Other tests cover a baud-switch retry, a failed optional step, an undecodable reading, Stop
 * during polling and a driver that never writes.
 */
using System.Globalization;
using System.Text.Json;
using Instruments;
using SeldaLin.Decode;
using SeldaLin.Drivers;
using SeldaLin.Dump;
using SeldaLin.Engine;
using SeldaLin.Transport;

namespace DataDownloader.Tests;

/// <summary>
/// Downloads of the simulated serial logger as the SerialDump page runs them: the catalogue's
/// driver, InstrumentIdentifier, then DumpRunner over a capture of the link.
/// </summary>
public sealed class DumpRunnerTests : IDisposable
{
    /// <summary>
    /// A fixed UTC start, so reading times and the rows Row builds do not depend on when the test
    /// runs.
    /// </summary>
    private static readonly DateTime Start = new(2024, 3, 5, 10, 0, 0, DateTimeKind.Utc);

    private readonly string _folder = Directory.CreateTempSubdirectory("dumprunner-").FullName;
    private readonly SerialLoggerInstrument _instrument = new() { Firmware = "1.02", Serial = "SN123" };
    private readonly InstrumentLink _link;
    private readonly StepClock _clock = new();
    private readonly List<string> _activity = [];
    private CaptureTransport? _capture;

    public DumpRunnerTests()
    {
        _instrument.Settings.AddRange([("range", "auto"), ("interval", "10")]);
        // 40 readings 10 s apart, valued i × 0.25 − 2 (from −2 to 7.75), with unit alternating 0
        // and 1, which Row writes as V and A.
        for (int i = 0; i < 40; i++)
        {
            _instrument.Readings.Add(new LoggerReading(Start.AddSeconds(10 * i), i * 0.25m - 2, (byte)(i % 2)));
        }

        _instrument.Live = new LoggerReading(Start.AddHours(1), 230.5m, 0);
        _link = new InstrumentLink(_instrument);
    }

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>Identifies the logger, then dumps it; <paramref name="loseReplies"/> starts after the identify.</summary>
    private DumpResult Dump(int loseReplies = 0, bool allowBaudSwitch = true, Action<StepActivity>? onActivity = null)
    {
        // The driver comes from the catalogue as the page's does; identify runs over the capture,
        // whose events carry the note "ID (identify)".
        IInstrumentDriver driver = InstrumentDriverCatalog.Resolve("serialloggerdriver")!;
        _capture = new CaptureTransport(_link) { NextNote = "ID (identify)" };
        MeterId meter = InstrumentIdentifier.TryIdentify(driver, _capture, _clock)!;
        Assert.True(InstrumentIdentifier.ModelMatches(driver.Ident, meter));
        // Set only after identify, so the lost replies fall on the dump steps.
        _link.LoseReplies = loseReplies;
        return DumpRunner.Run(driver, meter, _capture, _clock, new DumpSettings
        {
            OutputFolder = _folder,
            PortDescription = _capture.Describe(),
            Timestamp = "20240305_110000",
            AllowBaudSwitch = allowBaudSwitch,
            OnActivity = activity =>
            {
                // Each activity's text is kept for the progress check, then passed on to the
                // test's own callback.
                _activity.Add(activity.ToString());
                onActivity?.Invoke(activity);
            },
        });
    }

    /// <summary>The lines of a download's <c>csv/&lt;kind&gt;.csv</c>.</summary>
    internal static string[] Csv(DumpResult result, string kind)
        => File.ReadAllLines(Path.Combine(result.OutputDirectory, "csv", kind + ".csv"));

    /// <summary>
    /// The CSV row expected for a reading: invariant time to the second, value to three decimals,
    /// unit 0 as V and any other code as A.
    /// </summary>
    private static string Row(LoggerReading reading)
        => string.Join(',', reading.Time.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture),
            reading.Value.ToString("0.000", CultureInfo.InvariantCulture), reading.Unit == 0 ? "V" : "A");

    [Fact]
    public void Identifies_the_logger_and_saves_its_memory_as_csv_with_capture_and_metadata()
    {
        DumpResult result = Dump();

        Assert.Equal(DumpStatus.Complete, result.Status);
        // The folder name is the model, the serial and the stamp given in the settings.
        Assert.Equal(Path.Combine(_folder, "LOGGER_SN123_20240305_110000"), result.OutputDirectory);
        Assert.Equal(["name,value", "range,auto", "interval,10"], Csv(result, "settings"));
        Assert.Equal(["time,value,unit", .. _instrument.Readings.Select(Row)], Csv(result, "readings"));
        // The live step polls the same live reading 10 times, giving 10 identical rows.
        Assert.Equal(["time,value,unit", .. Enumerable.Repeat(Row(_instrument.Live), 10)], Csv(result, "live_readings"));
        // Two chunks hold the readings; the third finds the memory empty, which ends the step.
        Assert.Equal(["Readings: 1 of 8", "Readings: 2 of 8", .. Enumerable.Range(1, 10).Select(n => $"Live readings: {n} of 10")], _activity);
        Assert.True(File.Exists(Path.Combine(result.OutputDirectory, "raw", "01_Readings_001.txt")));

        using var metadata = JsonDocument.Parse(File.ReadAllText(Path.Combine(result.OutputDirectory, "metadata.json")));
        JsonElement root = metadata.RootElement;
        Assert.Equal(("serial-logger", "LOGGER", "SN123", "1.02", "LOGGER,1.02,SN123"),
            (root.GetProperty("family").GetString(), root.GetProperty("model").GetString(), root.GetProperty("serial").GetString(),
             root.GetProperty("firmware").GetString(), root.GetProperty("raw_id").GetString()));
        // Record counts per step: 2 settings, 40 readings, 10 live samples.
        Assert.Equal([2, 40, 10], root.GetProperty("steps").EnumerateArray().Select(step => step.GetProperty("records").GetInt32()));

        var (header, events) = WireCapture.Read(File.ReadAllText(Path.Combine(result.OutputDirectory, WireCapture.FileName)));
        Assert.Equal("serial-logger", header.Family);
        // The first three distinct notes follow the order of identify, the settings step, then the
        // readings step.
        Assert.Equal(["ID (identify)", "ST (Settings)", "RD (Readings)"], events.Select(e => e.Note).OfType<string>().Distinct().Take(3));
    }

    [Fact]
    public void A_step_that_stops_answering_is_run_again_after_one_baud_switch_and_the_line_restored()
    {
        // Three lost replies stall the settings step; the runner switches to 115200, runs the step
        // again, and at the end sets 9600 back on both the instrument and the link.
        DumpResult result = Dump(loseReplies: 3);

        Assert.Equal(DumpStatus.Complete, result.Status);
        Assert.Equal(["name,value", "range,auto", "interval,10"], Csv(result, "settings"));
        Assert.Contains("115200", result.Steps[0].Note);
        Assert.Equal(["set_baud 115200", "set_baud 9600"],
            _capture!.Events.Where(e => e.Dir == CaptureDirection.Baud).Select(e => e.Note));
        Assert.Equal((9600, 9600), (_instrument.Baud, _link.Baud));
    }

    [Fact]
    public void Without_the_switch_a_failed_optional_step_leaves_a_partial_dump_with_the_rest()
    {
        // With the switch off the settings step times out: the status is PartialDump and no
        // settings.csv is written, while the readings still fill 41 lines, header plus 40.
        DumpResult result = Dump(loseReplies: 3, allowBaudSwitch: false);

        Assert.Equal(DumpStatus.PartialDump, result.Status);
        Assert.Contains("Timed out", result.Steps[0].Error);
        Assert.False(File.Exists(Path.Combine(result.OutputDirectory, "csv", "settings.csv")));
        Assert.Equal(41, Csv(result, "readings").Length);
    }

    [Fact]
    public void A_reading_that_cannot_be_decoded_keeps_the_raw_reply_and_ends_parse_incomplete()
    {
        // Unit code 9 is neither of the two codes the decoder knows, so the readings step fails to
        // decode: no readings.csv, but its raw reply file stays.
        _instrument.Readings.Add(new LoggerReading(Start, 1, Unit: 9));

        DumpResult result = Dump();

        Assert.Equal(DumpStatus.ParseIncomplete, result.Status);
        Assert.False(result.Steps[1].DecodeOk);
        Assert.Contains("unknown unit code 9", result.Steps[1].Note);
        Assert.False(File.Exists(Path.Combine(result.OutputDirectory, "csv", "readings.csv")));
        Assert.True(File.Exists(Path.Combine(result.OutputDirectory, "raw", "01_Readings_001.txt")));
    }

    [Fact]
    public void Stop_during_a_poll_keeps_the_samples_taken_and_returns_a_partial_dump()
    {
        // Stop is pressed when the third live sample is reported, so the clock's next sleep
        // throws; the CSV keeps the header and three samples, and metadata.json is still written.
        DumpResult result = Dump(onActivity: activity => _clock.CancelRequested = activity.Label == "Live readings" && activity.Completed == 3);

        Assert.Equal(DumpStatus.PartialDump, result.Status);
        Assert.Equal(4, Csv(result, "live_readings").Length);
        Assert.Equal("Stopped by the operator.", result.Steps[2].Note);
        Assert.True(File.Exists(Path.Combine(result.OutputDirectory, "metadata.json")));
    }

    [Fact]
    public void A_passive_instrument_is_taken_for_its_declared_model_without_a_write()
    {
        // An empty script: any read would time out, and Events stays empty, which shows identify
        // neither wrote nor read.
        var capture = new CaptureTransport(new ScriptedTransport());

        MeterId? meter = InstrumentIdentifier.TryIdentify(new PassiveDriver(), capture, _clock);

        Assert.Equal(MeterId.ForModel("SENDER 1"), meter);
        Assert.Empty(capture.Events);
    }

    /// <summary>A driver with no identify command: an instrument that only transmits on its own.</summary>
    private sealed class PassiveDriver : IInstrumentDriver
    {
        public string Key => "passive";

        public string DisplayName => "Passive sender";

        public InstrumentIdent Ident { get; } = new() { Models = ["SENDER 1"], Pacing = Pacing.Default9600 };

        public BaudSwitch? BaudSwitch => null;

        /// <summary>
        /// No steps, no identity from a reply and no decoded sessions; a passive identify uses only
        /// Ident.
        /// </summary>
        public IReadOnlyList<DumpStep> Plan(bool rawOnly) => [];

        public MeterId? ParseIdentity(RawReply reply) => null;

        public IReadOnlyList<DecodedSession> Decode(DumpStep step, IReadOnlyList<RawReply> replies) => [];
    }
}
