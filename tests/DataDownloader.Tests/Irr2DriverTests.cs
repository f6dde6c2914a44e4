/*
 * Tests downloads from a simulated Irr2 irradiance meter, with the driver set up as its page would
 * set it. Dump identifies the meter over a capture and checks the MeterId. It then runs DumpRunner
 * and logs each activity report with the StepClock's elapsed time. Those times are used to check
 * the five-second polling of live readings. Logged builds a ranged download. Row and RowsBetween
 * rebuild the expected CSV from the simulator's readings, and one test plans commands directly to
 * check how the range falls back.
 */
using System.Globalization;
using Instruments;
using SeldaLin.Drivers;
using SeldaLin.Drivers.Irr2;
using SeldaLin.Dump;
using SeldaLin.Transport;
using static DataDownloader.Tests.DumpRunnerTests;

namespace DataDownloader.Tests;

/// <summary>
/// Downloads of the simulated Irr2 meter as its page runs them: the driver built from the page's
/// choices, InstrumentIdentifier, then DumpRunner over a capture of the link.
/// </summary>
public sealed class Irr2DriverTests : IDisposable
{
    private const string Header = "time,irradiance_w_m2,temperature_c";
    /// <summary>
    /// Start has no kind, so command times are built from this clock time as it stands.
    /// </summary>
    private static readonly DateTime Start = new(2024, 6, 3, 9, 0, 0);

    private readonly string _folder = Directory.CreateTempSubdirectory("irr2-").FullName;
    private readonly Irr2Instrument _instrument = new() { Firmware = "2.10", Serial = "R0042" };
    private readonly StepClock _clock = new();
    /// <summary>
    /// The text of each report and the clock time at which it came.
    /// </summary>
    private readonly List<(string Text, TimeSpan At)> _activity = [];
    private CaptureTransport? _capture;

    public Irr2DriverTests()
    {
        // Thirty readings 10 s apart, from 09:00:00 to 09:04:50; reading i has irradiance 800 +
        // 0.5i and temperature 21.5 + i/10.
        for (int i = 0; i < 30; i++)
        {
            _instrument.Readings.Add(new Irr2Reading(Start.AddSeconds(10 * i), 800 + i * 0.5m, 21.5m + i / 10m));
        }
    }

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>Identifies the meter, then runs <paramref name="driver"/>'s download.</summary>
    private DumpResult Dump(IInstrumentDriver driver, Action<StepActivity>? onActivity = null)
    {
        _capture = new CaptureTransport(new InstrumentLink(_instrument)) { NextNote = "ID (identify)" };
        MeterId meter = InstrumentIdentifier.TryIdentify(driver, _capture, _clock)!;
        // Model, serial and firmware are taken from the raw identify reply that ends the MeterId.
        Assert.Equal(new MeterId("IRR2", "R0042", "2.10", "IRR2,2.10,R0042"), meter);
        return DumpRunner.Run(driver, meter, _capture, _clock, new DumpSettings
        {
            OutputFolder = _folder,
            PortDescription = _capture.Describe(),
            Timestamp = "20240603_120000",
            OnActivity = activity =>
            {
                // The elapsed time is recorded before the test's own handler runs, so a handler
                // that changes the clock does not skew it.
                _activity.Add((activity.ToString(), _clock.Elapsed));
                onActivity?.Invoke(activity);
            },
        });
    }

    /// <summary>The driver as the Irr2 page builds it once both ends of the range are chosen.</summary>
    private static Irr2Driver Logged(DateTime from, DateTime to)
        => new() { Download = Irr2Download.LoggedData, From = from, To = to, Lookback = to - from };

    /// <summary>
    /// Invariant culture keeps the decimal point regardless of the machine's settings.
    /// </summary>
    private static string Row(Irr2Reading reading) => string.Create(CultureInfo.InvariantCulture,
        $"{reading.Time:yyyy-MM-ddTHH:mm:ss},{reading.Irradiance},{reading.Temperature}");

    /// <summary>
    /// Both ends are inclusive, as the asserted CSVs require.
    /// </summary>
    private string[] RowsBetween(DateTime from, DateTime to)
        => [Header, .. _instrument.Readings.Where(r => r.Time >= from && r.Time <= to).Select(Row)];

    [Fact]
    public void Logged_data_saves_the_readings_the_meter_holds_in_the_range_one_at_a_time_against_an_estimate()
    {
        DateTime from = Start.AddSeconds(55), to = Start.AddSeconds(145);

        DumpResult result = Dump(Logged(from, to));

        Assert.Equal(DumpStatus.Complete, result.Status);
        Assert.Equal(RowsBetween(from, to), Csv(result, "log_records"));
        // Nine readings lie in the range; 90 s at one per 10.2 s makes the estimate eight.
        Assert.Equal(Enumerable.Range(1, 9).Select(n => $"Stored readings: {n} of 8"), _activity.Select(a => a.Text));
        // The lower-case name resolves to this same driver type.
        Assert.IsType<Irr2Driver>(InstrumentDriverCatalog.Resolve("irr2driver"));
    }

    [Fact]
    public void A_range_with_no_readings_still_succeeds_with_the_table_header()
    {
        // Both ends lie after the last reading at 09:04:50, so the meter returns none.
        DumpResult result = Dump(Logged(Start.AddHours(2), Start.AddHours(3)));

        Assert.Equal(DumpStatus.Complete, result.Status);
        Assert.Equal([Header], Csv(result, "log_records"));
    }

    [Fact]
    public void The_range_falls_back_to_the_lookback_and_then_to_the_last_hour()
    {
        // The command text of the plan's first step carries the range.
        static string Command(Irr2Driver driver) => driver.Plan(rawOnly: false)[0].Spec.Name;
        var lookback = TimeSpan.FromMinutes(30);

        // Given only To, the range starts one lookback earlier: 08:30:00 to 09:00:00.
        Assert.Equal("R20240603083000,20240603090000", Command(new Irr2Driver { To = Start, Lookback = lookback }));
        // Given only From, the range ends one lookback later: 09:00:00 to 09:30:00.
        Assert.Equal("R20240603090000,20240603093000", Command(new Irr2Driver { From = Start, Lookback = lookback }));
        DateTime before = DateTime.Now;
        // With neither end, the range is the hour up to now.
        string fallback = Command(new Irr2Driver());
        // "R", fourteen digits and a comma take sixteen characters, so the rest is the end time.
        DateTime end = DateTime.ParseExact(fallback[16..], "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
        Assert.InRange(end, before.AddSeconds(-1), DateTime.Now);
        Assert.Equal(end.AddHours(-1).ToString("'R'yyyyMMddHHmmss,", CultureInfo.InvariantCulture), fallback[..16]);
    }

    [Fact]
    public void Live_readings_poll_every_five_seconds_until_stop_and_keep_every_reading()
    {
        var shown = new List<Irr2Reading>();
        // Sets the reading the next poll will return and remembers it as shown.
        void Show(int n)
        {
            _instrument.Live = new Irr2Reading(Start.AddSeconds(5 * n), 900 + n, 30.5m);
            shown.Add(_instrument.Live);
        }

        // The first poll reads reading 0.
        Show(0);
        DumpResult result = Dump(new Irr2Driver { Download = Irr2Download.LiveReadings }, activity =>
        {
            // After each reported reading, a new one is set, so every poll returns a distinct
            // reading.
            Show(activity.Completed);
            // Stop comes after the third reading, so the fourth reading set is never polled.
            _clock.CancelRequested = activity.Completed == 3;
        });

        // Stop ends a live capture as it is meant to end, with everything it took.
        Assert.Equal(DumpStatus.Complete, result.Status);
        Assert.Equal([Header, .. shown.Take(3).Select(Row)], Csv(result, "live_readings"));
        Assert.Equal("Stopped by the operator.", result.Steps[0].Note);
        Assert.Equal(["Live readings: 1", "Live readings: 2", "Live readings: 3"], _activity.Select(a => a.Text));
        // Consecutive reports are 5.03 s apart on the step clock, to three decimals.
        Assert.All(_activity.Zip(_activity.Skip(1)), pair => Assert.Equal(5.03, (pair.Second.At - pair.First.At).TotalSeconds, 3));
    }

    [Fact]
    public void A_reply_with_a_corrupt_checksum_is_asked_for_again_and_no_reading_is_lost_or_doubled()
    {
        // Readings at 100, 110, 120 and 130 s fall in this range, four in all.
        DateTime from = Start.AddSeconds(100), to = Start.AddSeconds(130);

        // After the first reading is reported, the next reply is corrupted once; every other reply
        // is clean.
        DumpResult result = Dump(Logged(from, to), activity => _instrument.CorruptReplies = activity.Completed == 1 ? 1 : 0);

        Assert.Equal(DumpStatus.Complete, result.Status);
        Assert.Equal(RowsBetween(from, to), Csv(result, "log_records"));
        // Four readings, and the second asked for twice.
        Assert.Equal(5, _capture!.Events.Count(e => e.Dir == CaptureDirection.Tx && e.Note == "R (Stored readings)"));
    }
}
