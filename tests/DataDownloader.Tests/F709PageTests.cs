/*
 * Runs the F709 page's logged download against a simulated 709H instead of a real USB device. A
 * subclass overrides OpenTransport to return an in-process link to the simulator. A recording
 * dialog service answers the folder picker and keeps whatever the page shows. The test checks the
 * per-step labels and details, the completion dialog, the written CSV, and that live capture can
 * start again afterwards.
 */
using DataDownloader.Models;
using DataDownloader.Services;
using DataDownloader.Services.Logging;
using DataDownloader.Utilities;
using DataDownloader.ViewModels.Instruments;
using Instruments;
using SeldaLin.Drivers;
using SeldaLin.Drivers.F709;
using SeldaLin.Transport;

namespace DataDownloader.Tests;

/// <summary>The F709 page downloading the simulated 709H's HART logs from its own command, over an in-process HID link.</summary>
[Collection(nameof(SessionLog))]
public sealed class F709PageTests : IDisposable
{
    /// <summary>
    /// A separate temporary output folder for each test instance.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("f709page-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public async Task Download_logged_saves_the_hart_logs_and_says_which_log_had_nothing_stored()
    {
        // Tests in the SessionLog collection share that static switch, so it is set back to the
        // default startup value here.
        SessionLog.IsEnabled = StartupOptions.None.Diagnostics;
        var instrument = new F709Instrument { Serial = "70912345" };
        instrument.DataLog.AddRange([new HartLogEntry(new DateTime(2024, 6, 1, 8, 0, 0, DateTimeKind.Utc), 4.2m, 1.5m, "bar"), new HartLogEntry(new DateTime(2024, 6, 1, 8, 1, 0, DateTimeKind.Utc), 4.4m, 1.6m, "bar")]);
        var device = new Device { Name = "709H", Page = "F709", Driver = nameof(F709Driver) };
        // Every picker the page opens is answered with this folder.
        var dialogs = new RecordingDialogService { Answer = _folder };
        var status = new List<string>();
        var page = new SimulatedF709Page(device, dialogs, status.Add, instrument);
        // The F709 driver puts the page on its USB HID path.
        Assert.True(page.IsUsbHid);

        await page.DownloadLoggedCommand.ExecuteAsync();

        // The data log holds two entries, and the empty configuration log is reported as "Nothing
        // stored."
        Assert.Equal([("HART data log", "2 record(s)"), ("HART configuration log", "Nothing stored.")], page.Steps.Select(step => (step.Label, step.Detail)));
        var shown = Assert.Single(dialogs.Shown);
        // The fourth item shown is the output directory.
        Assert.Equal(["ShowDownloadComplete", "Download complete.", "2 step(s) run."], shown[..3]);
        // Three lines are the header plus the two seeded entries.
        Assert.Equal(3, File.ReadAllLines(Path.Combine(shown[3], "csv", "hart_data_log.csv")).Length);
        // Once the download is done, live capture is available again.
        Assert.True(page.StartLiveCommand.CanExecute(null));
    }

    /// <summary>The page with its USB device opened on the simulated 709H.</summary>
    private sealed class SimulatedF709Page(Device device, IDialogService dialogs, Action<string> status, F709Instrument instrument)
        : F709PageViewModel(device, dialogs, status, [device])
    {
        /// <summary>
        /// Returns the simulator's link, so no hardware is opened.
        /// </summary>
        protected override IByteTransport OpenTransport(IInstrumentDriver driver, SerialSettings settings) => new InstrumentLink(instrument);
    }
}
