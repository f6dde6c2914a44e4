/*
 * Tests that download from a simulated 709H the way its page does and check the CSV files that
 * come out. Dump wraps the simulator's link in a CaptureTransport and identifies the meter over
 * it. It checks that the model matches the driver, then hands the same transport and clock to
 * DumpRunner. Each test fills the instrument's logs or live reading first, then calls Dump and
 * reads the written tables with the shared Csv helper. The StepClock is used by both
 * identification and the run, and the live test stops the run through it.
 */
using System.Globalization;
using Instruments;
using SeldaLin.Drivers;
using SeldaLin.Drivers.F709;
using SeldaLin.Dump;
using SeldaLin.Transport;
using static DataDownloader.Tests.DumpRunnerTests;

namespace DataDownloader.Tests;

/// <summary>
/// Downloads of the simulated 709H through F709Driver as its page runs them: InstrumentIdentifier,
/// then DumpRunner over a capture of the HID link.
/// </summary>
public sealed class F709DriverTests : IDisposable
{
    /// <summary>
    /// Base time for the seeded log entries, which are one minute apart.
    /// </summary>
    private static readonly DateTime Start = new(2024, 6, 1, 8, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own temporary folder,
    /// removed in Dispose.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("f709-").FullName;
    /// <summary>
    /// The serial becomes part of the output directory name checked below, 709H_70912345_….
    /// </summary>
    private readonly F709Instrument _instrument = new() { Firmware = "2.01", Serial = "70912345" };
    /// <summary>
    /// The same clock serves identification and the download; setting CancelRequested on it is how
    /// the live test presses stop.
    /// </summary>
    private readonly StepClock _clock = new();

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    private DumpResult Dump(IInstrumentDriver driver, Action<StepActivity>? onActivity = null)
    {
        // Identification and the download go through one capture, so a single record of the link
        // covers both.
        var capture = new CaptureTransport(new InstrumentLink(_instrument)) { NextNote = "ID (identify)" };
        // The result is taken as non-null because the simulator always answers identification in
        // these tests.
        MeterId meter = InstrumentIdentifier.TryIdentify(driver, capture, _clock)!;
        // The identified model must fit the driver's Ident before a download is run, as it must on
        // the page.
        Assert.True(InstrumentIdentifier.ModelMatches(driver.Ident, meter));
        // A fixed Timestamp keeps the output directory name predictable for the assertions.
        return DumpRunner.Run(driver, meter, capture, _clock, new DumpSettings
        {
            OutputFolder = _folder, PortDescription = capture.Describe(), Timestamp = "20240601_090000", OnActivity = onActivity,
        });
    }

    [Fact]
    public void Hart_logs_save_the_data_log_and_the_configuration_log_as_csv()
    {
        // i = 0, 1, 2 gives currents 4.00, 4.25 and 4.50, primary values -10.5, -9.5 and -8.5, and
        // units that alternate kPa, degC, kPa by parity.
        for (int i = 0; i < 3; i++)
        {
            _instrument.DataLog.Add(new HartLogEntry(Start.AddMinutes(i), 4 + i * 0.25m, i - 10.5m, i % 2 == 0 ? "kPa" : "degC"));
        }

        _instrument.ConfigurationLog.AddRange([("PT-101", "range", "0..250 kPa"), ("PT-101", "damping", "0.5")]);

        // The name is looked up in lower case, and the resolved driver's default download runs the
        // two log steps counted below.
        DumpResult result = Dump(InstrumentDriverCatalog.Resolve("f709driver")!);

        Assert.Equal(DumpStatus.Complete, result.Status);
        Assert.Equal(Path.Combine(_folder, "709H_70912345_20240601_090000"), result.OutputDirectory);
        // One step per log, in order: three data entries, then two configuration rows.
        Assert.Equal([3, 2], result.Steps.Select(step => step.Records));
        // Numbers are written to three decimals and times as ISO text without a zone suffix.
        Assert.Equal(
            ["time,current_mA,primary_value,primary_unit", "2024-06-01T08:00:00,4.000,-10.500,kPa", "2024-06-01T08:01:00,4.250,-9.500,degC", "2024-06-01T08:02:00,4.500,-8.500,kPa"],
            Csv(result, "hart_data_log"));
        Assert.Equal(["tag,name,value", "PT-101,range,0..250 kPa", "PT-101,damping,0.5"], Csv(result, "hart_configuration_log"));
    }

    [Fact]
    public void Hart_logs_of_a_meter_used_on_its_own_are_nothing_stored_and_complete()
    {
        // No entries are added, so both logs are empty.
        DumpResult result = Dump(new F709Driver { Download = F709Download.HartLogs });

        // The 709H refuses the first index of each empty log with its exception ack, an empty memory.
        Assert.Equal(DumpStatus.Complete, result.Status);
        // Every step still ends with a note, and each table below is left with only its header.
        Assert.All(result.Steps, step => Assert.Equal("Nothing stored.", step.Note));
        Assert.Equal(["time,current_mA,primary_value,primary_unit"], Csv(result, "hart_data_log"));
        Assert.Equal(["tag,name,value"], Csv(result, "hart_configuration_log"));
    }

    [Fact]
    public void Live_monitor_keeps_the_readings_taken_until_stop()
    {
        // Mode 1 comes out as "source" in the CSV mode column.
        _instrument.Live = new F709Reading(Start, 12.5m, Mode: 1);
        var activity = new List<string>();

        DumpResult result = Dump(new F709Driver { Download = F709Download.LiveMonitor }, step =>
        {
            activity.Add(step.ToString());
            // Stop is requested once the third reading is reported, so exactly three readings are
            // kept.
            _clock.CancelRequested = step.Completed == 3;
        });

        Assert.Equal(DumpStatus.Complete, result.Status);
        Assert.Equal("Stopped by the operator.", Assert.Single(result.Steps).Note);
        Assert.Equal(["Live readings: 1", "Live readings: 2", "Live readings: 3"], activity);
        // The live reading never changes, so the same row appears three times.
        Assert.Equal(["time,current_mA,mode", .. Enumerable.Repeat("2024-06-01T08:00:00,12.500,source", 3)], Csv(result, "live_readings"));
    }
}
