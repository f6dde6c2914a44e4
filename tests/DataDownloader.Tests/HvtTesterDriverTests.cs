/*
 * Tests the simulated high-voltage tester, which only sends and never takes commands. Dump
 * resolves the driver by name and wraps the simulator in a capture kept on the fixture. It
 * identifies the meter as its declared model and then runs a single listen step. Pressing send
 * beforehand queues the result stream, an index on NoisyResult corrupts one result, and with
 * nothing sent the listen times out with an exception.
 */
using Instruments;
using SeldaLin;
using SeldaLin.Drivers;
using SeldaLin.Dump;
using SeldaLin.Transport;
using static DataDownloader.Tests.DumpRunnerTests;

namespace DataDownloader.Tests;

/// <summary>
/// Downloads of the simulated high-voltage tester, a passive instrument, as the SerialDump page runs
/// them: taken for its declared model, then one listen while its send key is pressed.
/// </summary>
public sealed class HvtTesterDriverTests : IDisposable
{
    private static readonly DateTime Start = new(2024, 6, 1, 8, 0, 0, DateTimeKind.Utc);

    private readonly string _folder = Directory.CreateTempSubdirectory("hvt-").FullName;
    private readonly HvtTesterInstrument _instrument = new();
    /// <summary>
    /// Kept on the fixture so tests can inspect the link's events after Dump returns.
    /// </summary>
    private CaptureTransport? _capture;

    public HvtTesterDriverTests()
    {
        // One passing and one failing result, five minutes apart.
        _instrument.Results.AddRange([new HvtResult(Start, 1500, 0.42m, true), new HvtResult(Start.AddMinutes(5), 3000, 5.1m, false)]);
    }

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    private DumpResult Dump()
    {
        IInstrumentDriver driver = InstrumentDriverCatalog.Resolve("HvtTesterDriver")!;
        _capture = new CaptureTransport(new InstrumentLink(_instrument)) { NextNote = "ID (identify)" };
        var clock = new StepClock();
        MeterId meter = InstrumentIdentifier.TryIdentify(driver, _capture, clock)!;
        return DumpRunner.Run(driver, meter, _capture, clock, new DumpSettings
        {
            OutputFolder = _folder, PortDescription = _capture.Describe(), Timestamp = "20240601_090000",
        });
    }

    [Fact]
    public void The_result_stream_sent_on_the_send_key_is_saved_as_csv_without_a_write()
    {
        // Without this press the tester sends nothing, as the last test shows.
        _instrument.PressSend();

        DumpResult result = Dump();

        Assert.Equal(DumpStatus.Complete, result.Status);
        // This directory name has no serial, only the HVT prefix and the timestamp.
        Assert.Equal(Path.Combine(_folder, "HVT_20240601_090000"), result.OutputDirectory);
        // The step is marked verified because the check line of the stream matched.
        Assert.True(result.Steps[0].ChecksumVerified);
        Assert.Equal(
            ["number,date,time,voltage,reading,verdict", "0001,2024-06-01,08:00:00,1500 V,0.42 mA,PASS", "0002,2024-06-01,08:05:00,3000 V,5.10 mA,FAIL"],
            Csv(result, "results"));
        // No transmitted bytes appear anywhere in the capture, identification included.
        Assert.DoesNotContain(_capture!.Events, e => e.Dir == CaptureDirection.Tx);
    }

    [Fact]
    public void A_result_whose_xor_line_does_not_match_is_kept_and_the_step_unverified()
    {
        // Corrupts the result at index 1, the second one; its unit arrives as nA.
        _instrument.NoisyResult = 1;
        _instrument.PressSend();

        DumpResult result = Dump();

        Assert.False(result.Steps[0].ChecksumVerified);
        // The damaged row is still written, with its text as received.
        Assert.Equal("0002,2024-06-01,08:05:00,3000 V,5.10 nA,FAIL", Csv(result, "results")[^1]);
    }

    [Fact]
    public void Nothing_sent_within_the_listen_window_fails_the_download()
    {
        // The listen window runs out, and the failure is thrown out of Dump rather than returned
        // as a status.
        var error = Assert.Throws<ProtoException>(() => Dump());

        Assert.Equal(ProtoErrorKind.ListenTimeout, error.Kind);
    }
}
