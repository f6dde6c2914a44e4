/*
 * Loads the shipped device catalogue through DeviceRepository and checks that
 * InstrumentPageFactory gives each entry the page view model its Page names, without any status
 * message. An unknown page name falls back to the standard page with one message. A second test
 * feeds LoadDevices files from a temporary folder: a missing file and broken JSON give an empty
 * list and an error. Entries the build cannot serve are still returned, with each problem gathered
 * into one error text.
 */
using DataDownloader.Models;
using DataDownloader.Services;
using DataDownloader.ViewModels.Instruments;

namespace DataDownloader.Tests;

/// <summary>The shipped device catalogue, loaded as the main window loads it, and each entry's page.</summary>
public sealed class DeviceCatalogueTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own folder, which Dispose
    /// removes.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("catalogue-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void Every_catalogue_entry_gets_the_page_it_names()
    {
        IReadOnlyList<Device> devices = DeviceRepository.LoadDevices(out string? error);
        Assert.Null(error);

        var expected = new Dictionary<string, Type>
        {
            ["Standard"] = typeof(StandardInstrumentPageViewModel),
            ["NotImplemented"] = typeof(NotImplementedPageViewModel),
            ["FileImport"] = typeof(FileImportPageViewModel),
            ["SerialDump"] = typeof(SerialDumpPageViewModel),
            ["Irr2"] = typeof(Irr2PageViewModel),
            ["F709"] = typeof(F709PageViewModel),
            ["F125B"] = typeof(F125BPageViewModel),
        };
        // The distinct page names in the catalogue must be exactly these seven keys, so a new page
        // kind fails here until it is added to the map.
        Assert.Equal(expected.Keys.Order(), devices.Select(d => d.Page).Distinct().Order());

        var status = new List<string>();
        foreach (Device device in devices)
        {
            // status.Add collects whatever the factory reports; the shipped entries are expected
            // to report nothing.
            InstrumentPageViewModel page = InstrumentPageFactory.Create(device, new RecordingDialogService(), status.Add, devices);
            Assert.Equal(expected[device.Page], page.GetType());
            // Each driver page's catalogue driver resolves, so its commands are enabled.
            Assert.True(page is not SerialDumpPageViewModel dump || dump.HasDriver, device.Name);
        }

        Assert.Empty(status);

        // An unknown page name is reported and falls back to the standard page.
        var unknown = new Device { Name = "Odd", Page = "Gallery" };
        Assert.IsType<StandardInstrumentPageViewModel>(InstrumentPageFactory.Create(unknown, new RecordingDialogService(), status.Add));
        Assert.Equal("'Odd' asks for an unknown page 'Gallery'; showing the standard page.", Assert.Single(status));
    }

    [Fact]
    public void A_catalogue_that_cannot_be_served_is_reported_not_thrown()
    {
        // A file that does not exist gives an empty list and an error instead of an exception.
        Assert.Empty(DeviceRepository.LoadDevices(Path.Combine(_folder, "missing.json"), out string? error));
        Assert.Contains("could not be read", error);

        string broken = Path.Combine(_folder, "broken.json");
        File.WriteAllText(broken, "[ { \"Name\": ");
        Assert.Empty(DeviceRepository.LoadDevices(broken, out error));
        Assert.Contains("could not be read", error);

        string doubtful = Path.Combine(_folder, "doubtful.json");
        File.WriteAllText(doubtful, """
            [
              { "Name": "Meter", "Page": "Standard" },
              { "Name": "Archive", "Page": "FileImport", "FileImport": { "Converter": "NoSuchFormat" } },
              { "Name": "Logger", "Page": "Standard", "Driver": "SerialLoggerDriver" }
            ]
            """);
        // Both doubtful entries are still returned, three in all, and the error names each one in
        // catalogue order.
        Assert.Equal(3, DeviceRepository.LoadDevices(doubtful, out error).Count);
        Assert.Equal(
            "The device list has entries this build cannot serve: 'Archive' names no known converter ('NoSuchFormat'). " +
            "'Logger' names the driver 'SerialLoggerDriver' but its page 'Standard' does not use one.",
            error);
    }
}
