using DataDownloader.Communications.Bluetooth;
using DataDownloader.Models;
using DataDownloader.Services;
using DataDownloader.Services.Logging;
using DataDownloader.Utilities;
using DataDownloader.ViewModels.Instruments;
using Instruments;
using SeldaLin.Drivers;
using SeldaLin.Drivers.Irr2;
using SeldaLin.Transport;

namespace DataDownloader.Tests;

/// <summary>
/// The Irr2 page downloading the simulated meter's stored readings through its own command, the
/// Bluetooth link replaced by the in-process one.
/// </summary>
[Collection(nameof(SessionLog))]
public sealed class Irr2PageTests : IDisposable
{
    private static readonly DateTime Start = new(2024, 6, 3, 9, 0, 0);

    private readonly string _folder = Directory.CreateTempSubdirectory("irr2page-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public async Task Stored_readings_in_the_chosen_range_are_saved_and_an_empty_range_is_reported_as_such()
    {
        SessionLog.IsEnabled = StartupOptions.None.Diagnostics;
        var instrument = new Irr2Instrument();
        instrument.Readings.AddRange(Enumerable.Range(0, 6).Select(i => new Irr2Reading(Start.AddSeconds(10 * i), 700 + i, 25.0m)));
        var device = new Device { Name = "Irr2", Page = "Irr2", Driver = nameof(Irr2Driver) };
        var dialogs = new RecordingDialogService { Answer = _folder };
        var status = new List<string>();
        var page = new SimulatedIrr2Page(device, dialogs, status.Add, instrument)
        {
            SelectedBluetoothDevice = new BleDevice(0xA1B2C3D4E5F6, "SELMETRA SFT RU", -60),
            From = Start.AddSeconds(5),
            To = Start.AddSeconds(45),
        };

        await page.DownloadLoggedCommand.ExecuteAsync();

        // Four readings where about three were expected; past the estimate the count stands alone.
        Assert.Equal(["1 of about 3 readings", "2 of about 3 readings", "3 of about 3 readings", "4 readings"],
            status.Where(line => line.EndsWith(" readings", StringComparison.Ordinal)));
        var shown = Assert.Single(dialogs.Shown);
        Assert.Equal("ShowDownloadComplete", shown[0]);
        Assert.Equal(5, File.ReadAllLines(Path.Combine(shown[3], "csv", "log_records.csv")).Length);

        // Saved apart, as a second download within the same second would share the first one's folder.
        dialogs.Answer = Path.Combine(_folder, "empty");
        page.From = Start.AddHours(1);
        page.To = Start.AddHours(2);
        await page.DownloadLoggedCommand.ExecuteAsync();

        Assert.Equal(("ShowInformation", "No Readings In That Range"), (dialogs.Shown[1][0], dialogs.Shown[1][2]));
        Assert.StartsWith("No stored readings between ", status[^1]);
        Assert.False(page.IsRunning);
    }

    /// <summary>The page with its Bluetooth link opened on the simulated meter.</summary>
    private sealed class SimulatedIrr2Page(Device device, IDialogService dialogs, Action<string> status, Irr2Instrument instrument)
        : Irr2PageViewModel(device, dialogs, status)
    {
        protected override IByteTransport OpenTransport(IInstrumentDriver driver, SerialSettings settings) => new InstrumentLink(instrument);
    }
}
