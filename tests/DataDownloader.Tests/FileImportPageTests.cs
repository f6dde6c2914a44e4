/*
 * Tests the file import page as it is built for a converter-driven catalogue entry. Page makes a
 * device that imports into a folder through the named converter, optionally with a local source
 * folder to list. A RecordingDialogService answers every file or folder picker with its current
 * Answer and records each message shown, so tests change Answer between commands. Archives are
 * built with Archive from VibrationExportTests. The tests cover a VibScanner2 route browsed to,
 * VIBGUARD exports picked from a listed folder, and the handling of a cancelled picker or a file
 * that is not an archive.
 */
using System.Text;
using DataDownloader.Models;
using DataDownloader.Services.FileConversion;
using DataDownloader.Services.Logging;
using DataDownloader.Utilities;
using DataDownloader.ViewModels.Instruments;
using static DataDownloader.Tests.VibrationExportTests;

namespace DataDownloader.Tests;

/// <summary>
/// The file import page as the program builds it for a catalogue entry whose FileImport names a converter: a file
/// browsed to or picked from the companion software's folder, a folder chosen for the output, the conversion, and
/// what the operator is told.
/// </summary>
[Collection(nameof(SessionLog))]
public sealed class FileImportPageTests : IDisposable
{
    /// <summary>
    /// The source element both VIBGUARD exports carry; its device name and serial appear in the
    /// summary as "VIBGUARD 4711".
    /// </summary>
    private const string Source = "<source device=\"VIBGUARD\" sn=\"4711\"/>";

    private readonly string _folder = Directory.CreateTempSubdirectory("fileimport-").FullName;
    private readonly RecordingDialogService _dialogs = new();
    private readonly List<string> _status = [];

    /// <summary>
    /// Runs before every test, resetting the shared SessionLog switch that the collection
    /// serialises.
    /// </summary>
    public FileImportPageTests() => SessionLog.IsEnabled = StartupOptions.None.Diagnostics;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>The page for a device that imports with <paramref name="converter"/> into a folder.</summary>
    private FileImportPageViewModel Page(string converter, LocalSourceSettings? localSource = null) =>
        new(new Device
            {
                Name = "Vibration meter",
                Page = "FileImport",
                FileImport = new FileImportSettings
                {
                    Converter = converter,
                    OutputKind = FileImportOutputKind.Folder,
                    FileFilter = "Archives (*.tar;*.tar.gz)|*.tar;*.tar.gz",
                    LocalSource = localSource,
                },
            },
            _dialogs,
            _status.Add);

    /// <summary>
    /// UTF-8 bytes for text entries in the archives.
    /// </summary>
    private static byte[] Text(string text) => Encoding.UTF8.GetBytes(text);

    /// <summary>
    /// Joins the parts into one path and reads that file.
    /// </summary>
    private static string Read(params string[] path) => File.ReadAllText(Path.Combine(path));

    [Fact]
    public async Task A_route_browsed_to_is_converted_into_a_folder_named_after_it()
    {
        // The tree refers to two .dat files: one declared double, the other with no type and
        // written with an upper-case .DAT extension.
        string archive = Archive(
            Path.Combine(_folder, "route.tar"),
            ("route/tree.xml", Text("<tree><m data_ref=\"results/m1.dat\" data_type=\"double\"/><m content_ref=\"results/m2.DAT\"/></tree>")),
            ("route/results/m1.dat", [.. BitConverter.GetBytes(1.5), .. BitConverter.GetBytes(-2.0)]),
            ("route/results/m2.dat", BitConverter.GetBytes(0.1f)));
        var page = Page(VibScanner2RouteConverter.ConverterKey);

        // The first answer goes to the file picker and the second to the output folder picker.
        _dialogs.Answer = archive;
        page.BrowseCommand.Execute(null);
        _dialogs.Answer = _folder;
        await page.ExportCommand.ExecuteAsync();

        // The output folder takes the archive's name without its extension.
        string destination = Path.Combine(_folder, "route");
        Assert.Equal(
            ["ShowDownloadComplete", "Export complete.", "2 measurement files converted to CSV, 1 document updated.", destination],
            Assert.Single(_dialogs.Shown));
        // The status line is the last one the page reported.
        Assert.Equal($"Exported route.tar to {destination}.", _status[^1]);
        // Each .dat is read and spelled at the width its document declares (single when none), and the references
        // follow, whatever the case of their extension.
        Assert.Equal("1.5\n-2.0\n", Read(destination, "route", "results", "m1.csv"));
        Assert.Equal("0.1\n", Read(destination, "route", "results", "m2.csv"));
        // Each converted .dat is replaced, not kept next to its CSV.
        Assert.Empty(Directory.GetFiles(destination, "*.dat", SearchOption.AllDirectories));
        Assert.Equal(
            "<tree><m data_ref=\"results/m1.csv\" data_type=\"double\"/><m content_ref=\"results/m2.csv\"/></tree>",
            Read(destination, "route", "tree.xml"));
    }

    [Fact]
    public async Task Vibguard_exports_are_listed_newest_first_and_a_signal_and_a_trend_export_become_csv()
    {
        // Local source layout: the root folder, then its measurements subfolder.
        string exports = Directory.CreateDirectory(Path.Combine(_folder, "VIBGUARD", "Exports")).FullName;
        // Two samples and two bytes of a torn third, which are dropped.
        byte[] samples = [.. BitConverter.GetBytes(0.5f), .. BitConverter.GetBytes(-1.25f), 0, 0];
        // The signal archive also holds a directory entry, given no content.
        string signal = Archive(
            Path.Combine(exports, "signal.tar.gz"),
            ("export", null),
            ("export/ch1.xml", Text(
                "<export>" + Source + "<measresult kom=\"vel\"><config task_id=\"3\"><resultlist time=\"1970-01-01T00:00:02Z\">" +
                "<train_ref_rpm value=\"1500\"/><ref_rpm value=\"1490\"/>" +
                "<signal res_id=\"9\" quant=\"2\" sample_rate=\"2560\">" + Convert.ToBase64String(samples) + "</signal>" +
                "</resultlist></config></measresult></export>")));
        // Two result lists, at 1 s with results 7 and 8 and at 60 s with result 7, make three
        // trend readings; the times are written in milliseconds, 1000 and 60000.
        Archive(
            Path.Combine(exports, "trend.tar.gz"),
            ("trend.xml", Text(
                "<export>" + Source + "<config task_id=\"3\">" +
                "<resultlist time=\"1970-01-01T00:00:01Z\"><result res_id=\"7\" value=\"1.5\"/><result res_id=\"8\" value=\"2\"/></resultlist>" +
                "<resultlist time=\"1970-01-01T00:01:00Z\"><result res_id=\"7\" value=\"0.25\"/></resultlist></config></export>")));
        // The file does not match the *.tar.gz search pattern, so it stays off the list.
        File.WriteAllText(Path.Combine(exports, "readme.txt"), "not listed");
        // Backdating the signal export by an hour puts the trend export first in the newest-first
        // list.
        File.SetLastWriteTime(signal, DateTime.Now.AddHours(-1));
        // A folder of the trend export's name is already there, so its output gets the next free name.
        Directory.CreateDirectory(Path.Combine(_folder, "trend"));
        var page = Page(
            VibGuardExportConverter.ConverterKey,
            new LocalSourceSettings { RootFolder = Path.Combine(_folder, "VIBGUARD"), MeasurementsFolder = "Exports", SearchPattern = "*.tar.gz" });
        // Only the two matching archives are listed, the newer one first.
        Assert.Equal(["trend.tar.gz", "signal.tar.gz"], page.LocalFiles.Select(file => file.Name));

        // Choosing the local-source tab makes Export use the selected local file instead of a
        // browsed one.
        page.SelectedTabIndex = FileImportPageViewModel.LocalSourceTabIndex;
        _dialogs.Answer = _folder;
        // Exports each listed file in turn into the same folder.
        foreach (LocalMeasurementFile file in page.LocalFiles)
        {
            page.SelectedLocalFile = file;
            await page.ExportCommand.ExecuteAsync();
        }

        // The taken "trend" name moves that output to "trend (2)", while "signal" is free and used
        // as is.
        Assert.Equal(
            [
                ["ShowDownloadComplete", "Export complete.", "3 trend readings written to 1 file from VIBGUARD 4711.", Path.Combine(_folder, "trend (2)")],
                ["ShowDownloadComplete", "Export complete.", "2 samples written to 1 file from VIBGUARD 4711.", Path.Combine(_folder, "signal")],
            ],
            _dialogs.Shown);
        // A value of "2" is written as 2.0, and rows keep the order of the result lists.
        Assert.Equal(
            "task_id,res_id,time,value\r\n3,7,1000,1.5\r\n3,8,1000,2.0\r\n3,7,60000,0.25\r\n",
            Read(_folder, "trend (2)", "trend.csv"));
        // The file starts with a row of signal metadata and then lists the samples under "values".
        Assert.Equal(
            "type,task_id,res_id,time,train_ref_rpm,ref_rpm,quantity,sample_rate\r\nvel,3,9,2000,1500,1490,2,2560\r\n" +
            "values\r\n0.5\r\n-1.25\r\n",
            Read(_folder, "signal", "signal_data_0.csv"));
        // One signal gives one output file.
        Assert.Single(Directory.GetFiles(Path.Combine(_folder, "signal")));
    }

    [Theory]
    [InlineData(VibScanner2RouteConverter.ConverterKey, "This file could not be unpacked as a route archive.")]
    [InlineData(VibGuardExportConverter.ConverterKey, "This file could not be unpacked as a VIBGUARD export.")]
    public async Task A_cancelled_choice_changes_nothing_and_a_file_that_is_not_an_archive_is_refused(string converter, string refusal)
    {
        // A thousand plain characters, which neither converter can unpack.
        string notes = Path.Combine(_folder, "notes.txt");
        File.WriteAllText(notes, new string('x', 1000));
        var page = Page(converter);
        _dialogs.Answer = notes;
        // The file picker is answered with the text file.
        page.BrowseCommand.Execute(null);

        // The pickers answer empty when cancelled: the browsed file stays, and no folder means no conversion.
        _dialogs.Answer = string.Empty;
        page.BrowseCommand.Execute(null);
        // The folder picker also answers empty here, so nothing is converted and no message is
        // shown.
        await page.ExportCommand.ExecuteAsync();
        // The earlier browsed file is still selected.
        Assert.Equal("notes.txt", page.SelectedFileDisplay);
        Assert.Empty(_dialogs.Shown);

        _dialogs.Answer = _folder;
        // With a folder chosen, the conversion is tried and fails.
        await page.ExportCommand.ExecuteAsync();

        // A warning is recorded as its kind, message and title.
        string[] warning = Assert.Single(_dialogs.Shown);
        Assert.Equal(["ShowWarning", "Cannot Convert File"], [warning[0], warning[2]]);
        Assert.StartsWith(refusal, warning[1]);
        Assert.Equal("Could not convert notes.txt.", _status[^1]);
        // Nothing half-written is left behind.
        Assert.Equal([notes], Directory.GetFileSystemEntries(_folder));
    }
}
