/*
 * Tests the F125B's jobs against a simulated instrument on the loopback address: snapshot and
 * live-capture downloads through the driver, InstrumentIdentifier and DumpRunner over
 * HttpByteTransport, the trigger that takes a snapshot, the recordings download over FTP run alone
 * and from the catalogue's page, and the locator. Each test gets an instrument, reached through
 * its HttpPort, and a temporary folder, both disposed at the end. The recordings tests start a
 * second instrument on the standard HTTP and FTP ports, because that download is given a host and
 * no ports. The class shares the SessionLog collection because one test sets SessionLog.IsEnabled.
 */
using System.Text.Json;
using DataDownloader.Communications.Network;
using DataDownloader.Models;
using DataDownloader.Services;
using DataDownloader.Services.Logging;
using DataDownloader.Utilities;
using DataDownloader.ViewModels.Instruments;
using Instruments;
using SeldaLin;
using SeldaLin.Drivers;
using SeldaLin.Drivers.F125B;
using SeldaLin.Dump;
using SeldaLin.Transport;
using static DataDownloader.Tests.DumpRunnerTests;

namespace DataDownloader.Tests;

/// <summary>
/// The F125B's jobs against the simulated ScopeMeter on 127.0.0.1, as the F125B page joins them:
/// its driver, InstrumentIdentifier and DumpRunner over 001's HttpByteTransport, the trigger, and
/// ScopeMeterRecordingDownload reading the recordings over 001's FTP client, and the page's own recordings command.
/// </summary>
[Collection(nameof(SessionLog))]
public sealed class F125BTests : IDisposable
{
    /// <summary>
    /// What the instrument's screen shows: the image opens with the PNG signature bytes, samples
    /// are 0.001 s apart, and trace B has one sample fewer than A.
    /// </summary>
    private static readonly ScopeScreen Shown = new(
        Image: [0x89, (byte)'P', (byte)'N', (byte)'G', 1, 2, 3],
        Interval: 0.001m,
        Traces: [new ScopeTrace("A", "V", [1.5m, -2.25m, 0m]), new ScopeTrace("B", "A", [0.1m, 0.2m])],
        Setup: [("timebase", "1 ms/div"), ("A range", "5 V/div")],
        Readings: [new ScopeReading("A", "V AC", 230.1m, "V"), new ScopeReading("B", "A DC", 1.25m, "A")]);

    private readonly string _folder = Directory.CreateTempSubdirectory("f125b-").FullName;
    /// <summary>
    /// Serves on loopback; Snapshot stays unset until a test sets it or a trigger is accepted.
    /// </summary>
    private readonly F125BInstrument _instrument = new("127.0.0.1") { Serial = "SN125", Firmware = "2.01", Screen = Shown };
    private readonly StepClock _clock = new();

    public void Dispose()
    {
        _instrument.Dispose();
        Directory.Delete(_folder, recursive: true);
    }

    /// <summary>
    /// Each call opens a new HTTP transport to the instrument's port, paced as the driver declares.
    /// </summary>
    private IByteTransport Open(IInstrumentDriver driver) => HttpByteTransport.Open("127.0.0.1", _instrument.HttpPort, driver.Ident.Pacing);

    /// <summary>Identifies the instrument, then downloads from it, as the page's download does.</summary>
    private DumpResult Download(F125BDownload download, string stamp = "20240305_110000", Action<StepActivity>? onActivity = null)
    {
        // The download mode is set on the driver before identify; the capture, and with it the
        // transport, is disposed when this method returns.
        var driver = new F125BDriver { Download = download };
        using var capture = new CaptureTransport(Open(driver)) { NextNote = "ID (identify)" };
        MeterId meter = InstrumentIdentifier.TryIdentify(driver, capture, _clock)!;
        Assert.True(InstrumentIdentifier.ModelMatches(driver.Ident, meter));
        return DumpRunner.Run(driver, meter, capture, _clock, new DumpSettings
        {
            OutputFolder = _folder, PortDescription = capture.Describe(), Timestamp = stamp, OnActivity = onActivity,
        });
    }

    [Fact]
    public void Snapshot_download_saves_the_screen_image_waveform_setup_and_readings()
    {
        // The catalogue's key resolves to the same driver type that Download builds directly.
        Assert.IsType<F125BDriver>(InstrumentDriverCatalog.Resolve("f125bdriver"));
        // The snapshot download reads the stored snapshot; without one the steps find nothing, as
        // the next test shows.
        _instrument.Snapshot = Shown;

        DumpResult result = Download(F125BDownload.Snapshot);

        Assert.Equal(DumpStatus.Complete, result.Status);
        // The folder name is the model with its space made an underscore, then serial and stamp.
        Assert.Equal(Path.Combine(_folder, "SELMETRA_125B_SN125_20240305_110000"), result.OutputDirectory);
        Assert.Equal(Shown.Image, File.ReadAllBytes(Path.Combine(result.OutputDirectory, "files", "screen.png")));
        // time_s is the row index times the 0.001 s interval, so 0.000, 0.001, 0.002; B has only
        // two samples, so its third cell is empty.
        Assert.Equal(["time_s,A (V),B (A)", "0.000,1.5,0.1", "0.001,-2.25,0.2", "0.002,0,"], Csv(result, "waveform"));
        Assert.Equal(["name,value", "timebase,1 ms/div", "A range,5 V/div"], Csv(result, "setup"));
        Assert.Equal(["channel,function,value,unit", "A,V AC,230.1,V", "B,A DC,1.25,A"], Csv(result, "readings"));
        using var metadata = JsonDocument.Parse(File.ReadAllText(Path.Combine(result.OutputDirectory, "metadata.json")));
        Assert.Equal(("f125b", "SELMETRA 125B", "2.01"),
            (metadata.RootElement.GetProperty("family").GetString(), metadata.RootElement.GetProperty("model").GetString(),
             metadata.RootElement.GetProperty("firmware").GetString()));
    }

    [Fact]
    public void Until_the_trigger_takes_a_snapshot_there_is_nothing_to_download_and_a_busy_instrument_refuses()
    {
        // Before any trigger the download still completes, each step noting "Nothing stored." and
        // the readings file holding only its header.
        DumpResult before = Download(F125BDownload.Snapshot, "20240305_110000");
        Assert.Equal(DumpStatus.Complete, before.Status);
        Assert.All(before.Steps, step => Assert.Equal("Nothing stored.", step.Note));
        Assert.Equal(["channel,function,value,unit"], Csv(before, "readings"));

        var driver = new F125BDriver();
        // Each trigger opens and disposes its own transport.
        TriggerResult Take()
        {
            using var transport = Open(driver);
            return F125BTrigger.Take(transport, _clock, driver.Ident.Pacing);
        }

        // A busy instrument refuses: not accepted and no timestamp.
        _instrument.Busy = true;
        TriggerResult refused = Take();
        Assert.False(refused.Accepted);
        Assert.Null(refused.Timestamp);

        _instrument.Busy = false;
        // Local time just before the trigger bounds the placed snapshot time from below, less 2 s
        // of slack.
        DateTime asked = DateTime.Now;
        TriggerResult result = Take();

        // The instrument's clock says 2001; the snapshot is placed on this computer's clock.
        Assert.True(result.Accepted);
        Assert.Equal(2001, result.Timestamp!.Value.Year);
        Assert.InRange(F125BDriver.SnapshotTaken(result.InstrumentClock, result.Timestamp.Value), asked.AddSeconds(-2), DateTime.Now.AddSeconds(1));
        // The accepted trigger stored a snapshot, so a download under a new stamp, and so into a
        // new folder, now holds both readings.
        Assert.Equal(["channel,function,value,unit", "A,V AC,230.1,V", "B,A DC,1.25,A"], Csv(Download(F125BDownload.Snapshot, "20240305_120000"), "readings"));
    }

    [Fact]
    public void Live_capture_records_both_channels_once_a_second_until_stopped()
    {
        // With channel B on, each sample gives an A row and a B row.
        _instrument.ChannelBOn = true;
        var activity = new List<string>();

        DumpResult result = Download(F125BDownload.LiveCapture, onActivity: step =>
        {
            activity.Add(step.ToString());
            // Stop is requested when the third sample is reported.
            _clock.CancelRequested = step.Completed == 3;
        });

        // Stop ends a capture that runs until stopped, so the download is complete.
        Assert.Equal(DumpStatus.Complete, result.Status);
        Assert.Equal(["Live readings: 1", "Live readings: 2", "Live readings: 3"], activity);
        Assert.Equal("Stopped by the operator.", result.Steps[0].Note);
        // The clock starts at 100 s; two one-second sleeps separate the three samples, and the
        // sleep after the third throws before moving time, giving 102 s.
        Assert.Equal(TimeSpan.FromSeconds(102), _clock.Elapsed);
        string[] rows = Csv(result, "live_readings");
        Assert.Equal("time,channel,function,value,unit", rows[0]);
        // Drops each row's time, up to the first comma, and expects three A-then-B pairs.
        Assert.Equal(Enumerable.Repeat(new[] { "A,V AC,230.1,V", "B,A DC,1.25,A" }, 3).SelectMany(pair => pair), rows.Skip(1).Select(row => row[(row.IndexOf(',') + 1)..]));
    }

    /// <summary>The recordings download as the page runs it: the instrument answers where it does on its network, HTTP on 80 and FTP on 21.</summary>
    [Fact]
    public void Every_recording_is_downloaded_with_a_channel_in_parts_and_one_that_does_not_decode_noted()
    {
        // This instrument listens on the standard HTTP and FTP ports, because Run is given a host
        // and no ports.
        using var instrument = new F125BInstrument("127.0.0.1", httpPort: 80, ftpPort: 21) { Serial = "SN125", Screen = Shown };
        // Recording 3 is a scope recording whose channel A arrives in two parts, plus channel B; 7
        // is a meter recording; 9 has "abc" where a number belongs, so it does not decode.
        instrument.Store(new StoredRecording(3, "Motor start", Meter: false,
            [new StoredChannel("A", "V", 0.5m, ["-1,1", "-2,2", "-3,3"], Parts: 2), new StoredChannel("B", "A", 0.5m, ["0,0.1"])]));
        instrument.Store(new StoredRecording(7, "Supply", Meter: true, [new StoredChannel("A", "V", 60m, ["2024-03-05T10:00:00,230.1,229.5,231"])]));
        instrument.Store(new StoredRecording(9, "Broken", Meter: true, [new StoredChannel("A", "V", 60m, ["2024-03-05T10:00:00,abc,1,2"])]));
        var progress = new List<string>();

        // The callback gets done, total and a message; total is 4, one per channel across the
        // three recordings (2 + 1 + 1).
        RecordingDownloadResult result = ScopeMeterRecordingDownload.Run(
            "127.0.0.1", _folder, "F125B", null, CancellationToken.None, (done, total, message) => progress.Add($"{done}/{total} {message}"));

        Assert.Equal("Downloaded 2 of the 3 recordings on the instrument (1 could not be read: 9 Broken).", result.Summary);
        Assert.Contains("Could not read 9 Broken - Malformed reply: \"abc\"", result.Detail);
        Assert.StartsWith(Path.Combine(_folder, "SELMETRA_125B_SN125_"), result.OutputDirectory);
        // Channel A, in two parts, reports each part as well as its count; channel B, in one part,
        // reports only its count, second of four.
        Assert.Equal(
            ["1/4 Read Motor start channel A (1 of 4).", "1/4 Reading Motor start channel A, part 1 of 2...",
             "1/4 Reading Motor start channel A, part 2 of 2...", "2/4 Read Motor start channel B (2 of 4)."],
            progress.Where(line => line.Contains("Motor start channel")));
        string csv = Path.Combine(result.OutputDirectory, "csv");
        // Every recording is indexed, the unreadable one with downloaded "no"; channels are listed
        // space-separated.
        Assert.Equal(["slot,name,kind,channels,downloaded", "3,Motor start,scope,A B,yes", "7,Supply,meter,A,yes", "9,Broken,meter,A,no"],
            File.ReadAllLines(Path.Combine(csv, "memory_index.csv")));
        // Scope rows are min,max pairs at 0.5 s steps (0.0, 0.5, 1.0), with both parts of channel
        // A joined in order.
        Assert.Equal(["time_s,min,max", "0.0,-1,1", "0.5,-2,2", "1.0,-3,3"], File.ReadAllLines(Path.Combine(csv, "03_Motor_start_A.csv")));
        // Meter rows keep their own timestamps and carry reading, min and max.
        Assert.Equal(["time,reading,min,max", "2024-03-05T10:00:00,230.1,229.5,231"], File.ReadAllLines(Path.Combine(csv, "07_Supply_A.csv")));
        using var attributes = JsonDocument.Parse(File.ReadAllText(Path.Combine(csv, "03_Motor_start_A.attributes.json")));
        // Three points, one per row, in volts.
        Assert.Equal(("3", "1", "V"), (attributes.RootElement.GetProperty("points").GetString(),
            attributes.RootElement.GetProperty("points_per_row").GetString(), attributes.RootElement.GetProperty("unit").GetString()));
        using var metadata = JsonDocument.Parse(File.ReadAllText(Path.Combine(result.OutputDirectory, "metadata.json")));
        // One step per recording; only the third, the broken one, failed to decode.
        Assert.Equal([true, true, false], metadata.RootElement.GetProperty("steps").EnumerateArray().Select(step => step.GetProperty("decode_ok").GetBoolean()));
    }

    /// <summary>The catalogue's ScopeMeter page runs the recordings download with its progress row and Stop shown.</summary>
    [Fact]
    public async Task The_page_shows_its_progress_while_the_recordings_come_down_into_one_folder_named_for_the_device()
    {
        // Turns the session log off, the state an argument-free start gives, before the page runs.
        SessionLog.IsEnabled = StartupOptions.None.Diagnostics;
        using var instrument = new F125BInstrument("127.0.0.1", httpPort: 80, ftpPort: 21) { Serial = "SN125", Screen = Shown };
        instrument.Store(new StoredRecording(7, "Supply", Meter: true, [new StoredChannel("A", "V", 60m, ["2024-03-05T10:00:00,230.1,229.5,231"])]));
        // The shipped catalogue's one entry that uses the F125B page.
        Device device = DeviceRepository.LoadDevices(out _).Single(entry => entry.Page == "F125B");
        // The dialog service answers the address prompt with the instrument's HTTP endpoint and
        // records every dialog it shows.
        var dialogs = new RecordingDialogService { Address = new NetworkEndpoint("127.0.0.1", 80) };
        var page = (F125BPageViewModel)InstrumentPageFactory.Create(device, dialogs, _ => { }, [device]);
        var progress = new List<(bool Shown, bool Stoppable, string Count)>();
        // On each change to a non-empty progress count, records whether the row is shown, whether
        // Stop is both offered and executable, and the count text.
        page.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(page.ProgressCount) && page.ProgressCount.Length > 0)
            {
                progress.Add((page.ShowProgress, page.CanCancelDownload && page.CancelCommand.CanExecute(null), page.ProgressCount));
            }
        };

        await page.DownloadRecordingsCommand.ExecuteAsync();

        // The single dialog is the completion notice; its fourth entry is a path inside the
        // download folder, which lies under the user's Documents and so is deleted here.
        var shown = Assert.Single(dialogs.Shown);
        string destination = Path.GetDirectoryName(shown[3])!;
        Directory.Delete(destination, recursive: true);
        Assert.Equal(("ShowDownloadComplete", "Downloaded 1 of the 1 recording on the instrument."), (shown[0], shown[1]));
        // The download folder sits in a per-model folder under Documents and starts with the
        // device name, spaces made underscores.
        Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Selmetra", "Data Downloader", "f125b"),
            Path.GetDirectoryName(destination));
        Assert.StartsWith(device.Name.Replace(' ', '_') + "_", Path.GetFileName(destination));
        Assert.NotEmpty(progress);
        // Every progress change showed the row and an enabled Stop with one channel of one; after
        // the command the row is hidden.
        Assert.All(progress, row => Assert.Equal((true, true, "1 of 1 channels"), row));
        Assert.False(page.ShowProgress);
    }

    [Fact]
    public void An_instrument_with_nothing_stored_is_told_and_nothing_is_written()
    {
        using var instrument = new F125BInstrument("127.0.0.1", httpPort: 80, ftpPort: 21) { Screen = Shown };

        // The recordings download refuses with a ProtoException before creating anything in the
        // folder.
        var error = Assert.Throws<ProtoException>(() => ScopeMeterRecordingDownload.Run("127.0.0.1", _folder, "F125B", null, CancellationToken.None));

        Assert.Contains("The F125B has nothing stored in its memory locations.", error.Message);
        Assert.Empty(Directory.GetFileSystemEntries(_folder));
    }

    [Fact]
    public async Task The_locator_finds_the_instrument_only_where_it_answers()
    {
        // Port 0 lets the OS pick a free port; stopping the listener leaves nothing answering
        // there.
        using var closed = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        closed.Start();
        int nowhere = ((System.Net.IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        var locator = new ScopeMeterLocator();

        // At the instrument's port the locator reports Found with Host set; at the closed port
        // nothing answers, so Host is null and Found is false.
        ScopeMeterLocation found = await locator.FindAsync(new NetworkEndpoint("127.0.0.1", _instrument.HttpPort), "ScopeMeter", _ => { }, CancellationToken.None);
        ScopeMeterLocation missing = await locator.FindAsync(new NetworkEndpoint("127.0.0.1", nowhere), "ScopeMeter", _ => { }, CancellationToken.None);

        Assert.Equal(("127.0.0.1", true), (found.Host, found.Found));
        Assert.Equal((null, false), (missing.Host, missing.Found));
    }
}
