/*
 * Runs Selmetra810JsonConverter on .sdf databases, a CSV measurement log and unreadable files. It
 * checks the single JSON file the converter writes, or the message of the FileConversionException
 * it throws. Databases come from the reader tests' CreateDatabase. For a database the converter
 * goes through the reader program, but it reads the log by itself.
 */
using System.Text.Json;
using DataDownloader.Services.FileConversion;
using IxveTec.Selmetra810;

namespace DataDownloader.Tests;

/// <summary>
/// The Selmetra 810 import as the file import page runs it: Selmetra810JsonConverter, with the
/// reader program where the build places it.
/// </summary>
public sealed class Selmetra810Tests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("selmetra810-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>
    /// Every conversion writes to the same path, which the failure cases check is never created.
    /// </summary>
    private string Output => Path.Combine(_folder, "out.json");

    private JsonElement Convert(string source)
    {
        new Selmetra810JsonConverter().Convert(source, Output);
        using JsonDocument json = JsonDocument.Parse(File.ReadAllText(Output));
        // Clone copies the root out of the document, which is disposed when the method returns.
        return json.RootElement.Clone();
    }

    [Fact]
    public void Database_converts_through_the_reader_program_with_its_tables()
    {
        string database = Path.Combine(_folder, "SelmetraDataDog.sdf");
        Selmetra810SdfReaderTests.CreateDatabase(database,
            "CREATE TABLE Tests (Id int, Step ntext, Reading float, Note ntext);" +
            "CREATE TABLE Operators (Name ntext);" +
            "INSERT INTO Tests VALUES ($id1, $step1, $reading1, NULL), ($id2, $step2, $reading2, $note2);" +
            "INSERT INTO Operators VALUES ($operator);",
            ("$id1", 1), ("$step1", "Earth bond"), ("$reading1", 0.12),
            ("$id2", 2), ("$step2", "Insulation"), ("$reading2", 250.5), ("$note2", "retest"), ("$operator", "Ana"));

        JsonElement json = Convert(database);

        Assert.Equal("SelmetraDataDog.sdf", json.GetProperty("database").GetString());
        JsonElement[] tables = json.GetProperty("tables").EnumerateArray().ToArray();
        // Tables are listed in name order, not creation order: Tests was created first, but
        // Operators comes first.
        Assert.Equal(new[] { "Operators", "Tests" }, tables.Select(t => t.GetProperty("name").GetString()));
        Assert.Equal("Ana", tables[0].GetProperty("rows")[0][0].GetString());
        Assert.Equal(new[] { "Id", "Step", "Reading", "Note" }, tables[1].GetProperty("columns").EnumerateArray().Select(c => c.GetString()));
        JsonElement rows = tables[1].GetProperty("rows");
        Assert.Equal(2, rows.GetArrayLength());
        Assert.Equal(1, rows[0][0].GetInt32());
        Assert.Equal("Earth bond", rows[0][1].GetString());
        Assert.Equal(0.12, rows[0][2].GetDouble());
        Assert.Equal(JsonValueKind.Null, rows[0][3].ValueKind);
        Assert.Equal(250.5, rows[1][2].GetDouble());
        Assert.Equal("retest", rows[1][3].GetString());
    }

    [Fact]
    public void Measurement_log_converts_without_the_reader_program()
    {
        string log = Path.Combine(_folder, "measurements.csv");
        // The blank line in the log is expected to be skipped, so rows[1] is the Insulation line.
        File.WriteAllText(log, "Date,Step,Reading\n2024-03-05,Earth bond,0.12\n\n2024-03-05,Insulation,250.5\n");

        JsonElement table = Convert(log).GetProperty("tables").EnumerateArray().Single();

        // The table is named after the file without its extension, and every value stays a string.
        Assert.Equal("measurements", table.GetProperty("name").GetString());
        Assert.Equal(new[] { "Date", "Step", "Reading" }, table.GetProperty("columns").EnumerateArray().Select(c => c.GetString()));
        Assert.Equal(
            new[] { "2024-03-05", "Insulation", "250.5" },
            table.GetProperty("rows")[1].EnumerateArray().Select(v => v.GetString()));
    }

    [Fact]
    public void Files_that_cannot_be_read_are_refused_with_their_own_messages()
    {
        // A binary file that is no database is taken for an .sdf, and the message names the files to import.
        string binary = Path.Combine(_folder, "picture.bin");
        // 4096 zero bytes, with no SQLite header.
        File.WriteAllBytes(binary, new byte[4096]);
        var notADatabase = Assert.Throws<FileConversionException>(() => Convert(binary));
        Assert.Contains("SelmetraDataDog.sdf", notADatabase.Message);
        Assert.False(File.Exists(Output));

        // A damaged SQLite database is known for what it is, so the names are not offered.
        string damaged = Path.Combine(_folder, "SelmetraDataDogSQLITE.sqlite");
        // The damaged file starts with the SQLite header; the rest is 0xFF bytes.
        File.WriteAllBytes(damaged, [.. "SQLite format 3\0"u8, .. Enumerable.Repeat((byte)0xFF, 4080)]);
        var sqlite = Assert.Throws<FileConversionException>(() => Convert(damaged));
        Assert.StartsWith("This file could not be opened as a Selmetra 810 database.", sqlite.Message);
        Assert.DoesNotContain("SelmetraDataDog.sdf", sqlite.Message);

        Assert.Contains("could not be found", Assert.Throws<FileConversionException>(() => Convert(Path.Combine(_folder, "gone.sdf"))).Message);
        // The constructor looks for the reader executable at the given path. A path inside the
        // temporary folder, where no reader exists, makes it throw.
        var missingReader = Assert.Throws<InvalidOperationException>(() => new SdfProcessTableReader(binary, Path.Combine(_folder, "Selmetra810SdfReader.exe")));
        Assert.Contains("reader is missing", missingReader.Message);
    }
}
