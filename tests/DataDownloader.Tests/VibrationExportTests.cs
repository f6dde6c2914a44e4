using System.Formats.Tar;
using System.IO.Compression;
using System.Text;
using DataDownloader.Services.FileConversion;

namespace DataDownloader.Tests;

/// <summary>The VibScanner 2 route and VIBGUARD export converters, called as the file import page calls them.</summary>
public sealed class VibrationExportTests : IDisposable
{
    private const string Source = "<source device=\"VIBGUARD\" sn=\"4711\"/>";

    private readonly string _folder = Directory.CreateTempSubdirectory("vibration-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>Writes a tar archive (gzipped when its name ends in .gz); an entry with no data is a folder.</summary>
    private string Archive(string name, params (string Name, byte[]? Data)[] entries)
    {
        string path = Path.Combine(_folder, name);
        using Stream file = File.Create(path);
        using Stream stream = name.EndsWith(".gz") ? new GZipStream(file, CompressionLevel.Fastest) : file;
        using var writer = new TarWriter(stream);
        foreach ((string entryName, byte[]? data) in entries)
        {
            writer.WriteEntry(data is null
                ? new PaxTarEntry(TarEntryType.Directory, entryName)
                : new PaxTarEntry(TarEntryType.RegularFile, entryName) { DataStream = new MemoryStream(data) });
        }

        return path;
    }

    private static byte[] Text(string text) => Encoding.UTF8.GetBytes(text);

    private static string Read(string path) => File.ReadAllText(path);

    [Fact]
    public void Route_dat_files_become_csv_at_their_declared_width_and_references_are_repointed()
    {
        byte[] doubles = [.. BitConverter.GetBytes(1.5), .. BitConverter.GetBytes(-2.0)];
        string archive = Archive(
            "route.tar",
            ("route/tree.xml", Text("<tree><m data_ref=\"results/m1.dat\" data_type=\"double\"/><m content_ref=\"results/m2.dat\"/></tree>")),
            ("route/results/m1.dat", doubles),
            ("route/results/m2.dat", BitConverter.GetBytes(0.1f)));
        string destination = Path.Combine(_folder, "route");

        var converter = new VibScanner2RouteConverter();
        converter.Convert(archive, destination);

        string results = Path.Combine(destination, "route", "results");
        Assert.Equal("1.5\n-2.0\n", Read(Path.Combine(results, "m1.csv")));
        Assert.Equal("0.10000000149011612\n", Read(Path.Combine(results, "m2.csv")));
        Assert.Empty(Directory.GetFiles(destination, "*.dat", SearchOption.AllDirectories));
        Assert.Equal(
            "<tree><m data_ref=\"results/m1.csv\" data_type=\"double\"/><m content_ref=\"results/m2.csv\"/></tree>",
            Read(Path.Combine(destination, "route", "tree.xml")));
        Assert.Equal("2 measurement files converted to CSV, 1 document updated.", converter.ResultSummary);
    }

    [Fact]
    public void Signal_export_becomes_one_csv_per_document()
    {
        // Two samples and two bytes of a torn third, which are dropped.
        byte[] samples = [.. BitConverter.GetBytes(0.5f), .. BitConverter.GetBytes(-1.25f), 0, 0];
        string document =
            "<export>" + Source + "<measresult kom=\"vel\"><config task_id=\"3\"><resultlist time=\"1970-01-01T00:00:02Z\">" +
            "<train_ref_rpm value=\"1500\"/><ref_rpm value=\"1490\"/>" +
            "<signal res_id=\"9\" quant=\"2\" sample_rate=\"2560\">" + Convert.ToBase64String(samples) + "</signal>" +
            "</resultlist></config></measresult></export>";
        string archive = Archive("signal.tar.gz", ("export", null), ("export/ch1.xml", Text(document)));
        string destination = Path.Combine(_folder, "signal");

        var converter = new VibGuardExportConverter();
        converter.Convert(archive, destination);

        Assert.Equal(
            "type,task_id,res_id,time,train_ref_rpm,ref_rpm,quantity,sample_rate\r\nvel,3,9,2000,1500,1490,2,2560\r\n" +
            "values\r\n0.5\r\n-1.25\r\n",
            Read(Path.Combine(destination, "signal_data_0.csv")));
        Assert.Single(Directory.GetFiles(destination));
        Assert.Equal("2 samples written to 1 file from VIBGUARD 4711.", converter.ResultSummary);
    }

    [Fact]
    public void Trend_export_becomes_one_csv_named_after_the_archive()
    {
        string document =
            "<export>" + Source + "<config task_id=\"3\">" +
            "<resultlist time=\"1970-01-01T00:00:01Z\"><result res_id=\"7\" value=\"1.5\"/><result res_id=\"8\" value=\"2\"/></resultlist>" +
            "<resultlist time=\"1970-01-01T00:01:00Z\"><result res_id=\"7\" value=\"0.25\"/></resultlist></config></export>";
        string archive = Archive("trend.tar.gz", ("trend.xml", Text(document)));
        string destination = Path.Combine(_folder, "trend");

        var converter = new VibGuardExportConverter();
        converter.Convert(archive, destination);

        Assert.Equal(
            "task_id,res_id,time,value\r\n3,7,1000,1.5\r\n3,8,1000,2.0\r\n3,7,60000,0.25\r\n",
            Read(Path.Combine(destination, "trend.csv")));
        Assert.Equal("3 trend readings written to 1 file from VIBGUARD 4711.", converter.ResultSummary);
    }

    [Fact]
    public void A_file_that_is_not_an_archive_is_refused_with_an_operator_message()
    {
        string notes = Path.Combine(_folder, "notes.txt");
        File.WriteAllText(notes, new string('x', 1000));

        var route = new VibScanner2RouteConverter();
        var export = new VibGuardExportConverter();
        Assert.StartsWith(
            "This file could not be unpacked as a route archive.",
            Assert.Throws<FileConversionException>(() => route.Convert(notes, Path.Combine(_folder, "a"))).Message);
        Assert.StartsWith(
            "This file could not be unpacked as a VIBGUARD export.",
            Assert.Throws<FileConversionException>(() => export.Convert(notes, Path.Combine(_folder, "b"))).Message);
        Assert.Null(route.ResultSummary);
        Assert.Null(export.ResultSummary);
    }

    [Fact]
    public void A_route_entry_that_would_land_outside_the_destination_is_refused()
    {
        string archive = Archive("evil.tar", ("../evil.dat", BitConverter.GetBytes(1f)));

        Assert.Throws<FileConversionException>(
            () => new VibScanner2RouteConverter().Convert(archive, Path.Combine(_folder, "out", "route")));
        Assert.False(File.Exists(Path.Combine(_folder, "out", "evil.dat")));
    }
}
