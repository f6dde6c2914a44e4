using System.Formats.Tar;
using System.IO.Compression;
using DataDownloader.Services.FileConversion;

namespace DataDownloader.Tests;

/// <summary>
/// The VibScanner 2 route and VIBGUARD export converters on what the file import page's tests do not reach; the
/// conversions themselves are tested through the page (FileImportPageTests).
/// </summary>
public sealed class VibrationExportTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("vibration-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>Writes a tar archive (gzipped when its name ends in .gz); an entry with no data is a folder.</summary>
    internal static string Archive(string path, params (string Name, byte[]? Data)[] entries)
    {
        using Stream file = File.Create(path);
        using Stream stream = path.EndsWith(".gz") ? new GZipStream(file, CompressionLevel.Fastest) : file;
        using var writer = new TarWriter(stream);
        foreach ((string entryName, byte[]? data) in entries)
        {
            writer.WriteEntry(data is null
                ? new PaxTarEntry(TarEntryType.Directory, entryName)
                : new PaxTarEntry(TarEntryType.RegularFile, entryName) { DataStream = new MemoryStream(data) });
        }

        return path;
    }

    [Fact]
    public void A_route_entry_that_would_land_outside_the_destination_is_refused()
    {
        string archive = Archive(Path.Combine(_folder, "evil.tar"), ("../evil.dat", BitConverter.GetBytes(1f)));

        Assert.Throws<FileConversionException>(
            () => new VibScanner2RouteConverter().Convert(archive, Path.Combine(_folder, "out", "route")));
        Assert.False(File.Exists(Path.Combine(_folder, "out", "evil.dat")));
    }
}
