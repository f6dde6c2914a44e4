using System.IO;
using System.Text.Json;
using DataDownloader.Models;
using DataDownloader.Services.FileConversion;
using DataDownloader.ViewModels.Instruments;

namespace DataDownloader.Services;

/// <summary>
/// Reads the device catalogue, <see cref="FileName"/> beside the executable: a JSON array of
/// <see cref="Device"/> entries.
/// </summary>
public static class DeviceRepository
{
    /// <summary>The catalogue's file name in the application folder.</summary>
    public const string FileName = "Devices.json";

    /// <summary>Loads the catalogue shipped beside the executable.</summary>
    /// <inheritdoc cref="LoadDevices(string, out string?)"/>
    public static IReadOnlyList<Device> LoadDevices(out string? error) =>
        LoadDevices(Path.Combine(AppContext.BaseDirectory, FileName), out error);

    /// <summary>
    /// Loads the catalogue at <paramref name="path"/>. Loading does not throw: a file that cannot be
    /// read gives no devices, and entries the program cannot serve are kept (their pages say so) and
    /// named in <paramref name="error"/>, which is null when the catalogue is sound.
    /// </summary>
    public static IReadOnlyList<Device> LoadDevices(string path, out string? error)
    {
        List<Device> devices;
        try
        {
            using var stream = File.OpenRead(path);
            devices = JsonSerializer.Deserialize<List<Device>>(stream) ?? new List<Device>();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            error = $"The device list {path} could not be read: {exception.Message}";
            return Array.Empty<Device>();
        }

        var problems = devices.Select(Problem).OfType<string>().ToList();
        error = problems.Count == 0 ? null : "The device list has entries this build cannot serve: " + string.Join(" ", problems);
        return devices;
    }

    /// <summary>
    /// What is wrong with one entry, checked against the converters and driver pages the program has,
    /// or null when nothing is.
    /// </summary>
    private static string? Problem(Device device)
    {
        bool isImport = string.Equals(device.Page, InstrumentPageFactory.FileImportPageKey, StringComparison.OrdinalIgnoreCase);
        if (isImport && !FileConverterCatalog.Keys.Contains(device.FileImport?.Converter ?? "", StringComparer.OrdinalIgnoreCase))
        {
            return $"'{device.Name}' names no known converter ('{device.FileImport?.Converter}').";
        }

        // A driver is only ever used by the pages that talk to one.
        if (device.Driver is not null &&
            !InstrumentPageFactory.DriverPageKeys.Contains(device.Page, StringComparer.OrdinalIgnoreCase))
        {
            return $"'{device.Name}' names the driver '{device.Driver}' but its page '{device.Page}' does not use one.";
        }

        return null;
    }
}
