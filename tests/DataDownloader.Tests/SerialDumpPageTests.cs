using DataDownloader.Communications.Serial;
using DataDownloader.Models;
using DataDownloader.Services;
using DataDownloader.Services.Logging;
using DataDownloader.Utilities;
using DataDownloader.ViewModels.Instruments;
using Instruments;
using SeldaLin.Drivers;
using SeldaLin.Drivers.SerialLogger;
using SeldaLin.Dump;
using SeldaLin.Transport;

namespace DataDownloader.Tests;

/// <summary>
/// The SerialDump page downloading the simulated serial logger: the device as the catalogue lists it, its ports
/// ranked, the port found by InstrumentPortDetector, then the page's own Get Data command and Stop.
/// </summary>
[Collection(nameof(SessionLog))]
public sealed class SerialDumpPageTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("serialdump-").FullName;
    private readonly SerialLoggerInstrument _instrument = new() { Serial = "SN7" };

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>The logger sits on COM1; any other port is silent.</summary>
    private IByteTransport Open(SerialSettings settings) =>
        settings.SerialPort == "COM1" ? new InstrumentLink(_instrument) : new ScriptedTransport();

    [Fact]
    public async Task Finds_the_logger_on_its_port_downloads_it_and_keeps_what_arrived_when_stopped()
    {
        SessionLog.IsEnabled = StartupOptions.None.Diagnostics;
        _instrument.Settings.Add(("range", "auto"));
        _instrument.Readings.Add(new LoggerReading(new DateTime(2024, 3, 5, 10, 0, 0, DateTimeKind.Utc), 1.5m, 0));
        var device = new Device { Name = "Logger", Page = "SerialDump", Driver = nameof(SerialLoggerDriver) };
        var dialogs = new RecordingDialogService();
        var status = new List<string>();
        var ports = new FixedPorts(
            SerialPortInfo.Describe("COM1", "Communications Port (COM1)", @"ACPI\PNP0501\0"),
            SerialPortInfo.Describe("COM4", "USB-SERIAL CH340 (COM4)", @"USB\VID_1A86&PID_7523\5&1A2B3C&0&1"));
        var page = new SimulatedSerialDumpPage(device, dialogs, status.Add, [device], ports, Open);
        Assert.Equal("COM4", page.SerialSettings.SerialPort);

        // Get Data is refused while the page's own search runs, as the two share one cancellation.
        var getDataWhileSearching = new List<bool>();
        page.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(page.IsRunning) && page.IsRunning) getDataWhileSearching.Add(page.DownloadCommand.CanExecute(null));
        };
        await page.DetectPortCommand.ExecuteAsync();
        Assert.Equal([false], getDataWhileSearching);

        var found = new InstrumentPortDetector((settings, _) => Open(settings), _ => new StepClock())
            .Detect(InstrumentDriverCatalog.Resolve(device.Driver)!, page.SerialSettings.ToSettings(), [.. page.SerialSettings.Ports]);
        Assert.Equal("Found LOGGER on COM1 (serial SN7).", found.Message);
        Assert.Equal(["COM4 — no reply"], found.Tried);
        page.SerialSettings.SerialPort = found.PortName!;

        // A cancelled folder picker answers empty, and nothing starts.
        await page.DownloadCommand.ExecuteAsync();
        Assert.Equal((0, 0), (page.Steps.Count, dialogs.Shown.Count));

        dialogs.Answer = _folder;
        await page.DownloadCommand.ExecuteAsync();

        Assert.Equal(
            [("Settings", "1 record(s)"), ("Readings", "1 record(s)"), ("Live readings", "Stopped by the operator.")],
            page.Steps.Select(step => (step.Label, step.Detail)));
        var shown = Assert.Single(dialogs.Shown);
        Assert.Equal(["ShowDownloadComplete", "Some of the download did not complete. Everything that did arrive has been saved."],
            shown[..2]);
        Assert.Equal(3, File.ReadAllLines(Path.Combine(shown[3], "csv", "live_readings.csv")).Length);
        Assert.Equal($"Some of the download did not complete. Everything that did arrive has been saved. Saved to {shown[3]}.", status[^1]);
        Assert.False(page.IsRunning);
    }

    /// <summary>The page with its ports opened on the simulated line, and Stop pressed at the second live reading.</summary>
    private sealed class SimulatedSerialDumpPage(
        Device device, IDialogService dialogs, Action<string> status, IReadOnlyList<Device> catalog,
        ISerialPortEnumerator ports, Func<SerialSettings, IByteTransport> open)
        : SerialDumpPageViewModel(device, dialogs, status, catalog, ports)
    {
        protected override IByteTransport OpenTransport(IInstrumentDriver driver, SerialSettings settings) => open(settings);

        protected override void OnActivityReported(StepActivity activity)
        {
            base.OnActivityReported(activity);
            if (activity is { Label: "Live readings", Completed: 2 })
            {
                CancelCommand.Execute(null);
            }
        }
    }

    private sealed class FixedPorts(params SerialPortInfo[] ports) : ISerialPortEnumerator
    {
        public IReadOnlyList<SerialPortInfo> List() => ports;
    }
}

/// <summary>
/// Dialogs for a page under test: every picker answers <see cref="Answer"/> (empty is a cancel), <see cref="Confirm"/>
/// answers <see cref="Confirms"/>, and every message or window shown is kept as its method name and arguments.
/// </summary>
internal sealed class RecordingDialogService : IDialogService
{
    public string Answer { get; set; } = string.Empty;

    public bool Confirms { get; set; }

    public List<string[]> Shown { get; } = [];

    public string PickFolder(string title) => Answer;

    public string PickFile(string title, string filter, string? initialDirectory = null) => Answer;

    public string PickSavePath(string title, string filter, string suggestedFileName) => Answer;

    public void ShowLogViewer() => Shown.Add([nameof(ShowLogViewer)]);

    public void ShowInformation(string message, string title) => Shown.Add([nameof(ShowInformation), message, title]);

    public void ShowDownloadComplete(string summary, string detail, string folderPath) =>
        Shown.Add([nameof(ShowDownloadComplete), summary, detail, folderPath]);

    public void ShowWarning(string message, string title) => Shown.Add([nameof(ShowWarning), message, title]);

    public void ShowError(string message, string title) => Shown.Add([nameof(ShowError), message, title]);

    public bool Confirm(string message, string title)
    {
        Shown.Add([nameof(Confirm), message, title]);
        return Confirms;
    }

    /// <summary>The network address every address picker answers; null is a cancel.</summary>
    public NetworkEndpoint? Address { get; set; }

    public NetworkEndpoint? PickNetworkAddress() => Address;
}
