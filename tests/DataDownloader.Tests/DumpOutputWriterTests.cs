/*
 * Writes one decoded session through DumpOutputWriter and checks the folder it makes and each kind
 * of output: a CSV of the rows, a JSON file of the attributes beside it, and the blobs under
 * files. The rows are written under a German culture to show that numbers keep a decimal point
 * whatever the current culture is.
 */
using System.Globalization;
using SeldaLin.Decode;
using SeldaLin.Drivers;
using SeldaLin.Output;

namespace DataDownloader.Tests;

public sealed class DumpOutputWriterTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("dumpoutput-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void Writes_a_decoded_session_as_csv_attributes_and_files_and_appends_later_rows()
    {
        var session = new DecodedSession
        {
            Kind = "log_records",
            Attributes = new Dictionary<string, string> { ["unit"] = "V", ["interval"] = "1 s" },
            Blobs = new Dictionary<string, byte[]> { ["screen.bmp"] = [1, 2, 3] },
            Columns = ["Reading", "Note"],
            Rows = [[new DecodedCell(1.5), new DecodedCell("a,b")], [new DecodedCell(-2), new DecodedCell(null)]],
        };
        // de-DE would write 1.5 as "1,5"; the old culture is put back in finally so later tests
        // are unaffected.
        CultureInfo culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");
        DumpOutputWriter writer;
        try
        {
            // The folder name joins model, serial and stamp with underscores, the slash in "12/34"
            // becoming an underscore.
            writer = DumpOutputWriter.Create(_folder, new MeterId("F709", "12/34", "1.0", "F709 12/34 1.0"), "20240305_102030");
            writer.WriteSessions([session]);
            // A second write of the same kind appends its row under the existing header.
            writer.WriteSessions([session with { Rows = [[new DecodedCell(7), new DecodedCell("late")]] }]);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }

        Assert.Equal(Path.Combine(_folder, "F709_12_34_20240305_102030"), writer.Directory);
        string csv = Path.Combine(writer.Directory, "csv", "log_records.csv");
        // "a,b" is quoted because it holds the separator, and a null cell is left empty.
        Assert.Equal("Reading,Note\n1.5,\"a,b\"\n-2,\n7,late\n", File.ReadAllText(csv));
        // Keys come out sorted, interval before unit, though unit was added first.
        Assert.Equal(
            "{\n  \"interval\": \"1 s\",\n  \"unit\": \"V\"\n}",
            File.ReadAllText(Path.ChangeExtension(csv, ".attributes.json")).ReplaceLineEndings("\n"));
        Assert.Equal([1, 2, 3], File.ReadAllBytes(Path.Combine(writer.Directory, "files", "screen.bmp")));
    }
}
