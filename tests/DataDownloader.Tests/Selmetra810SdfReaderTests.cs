/*
 * Runs the Selmetra810SdfReader program as a separate dotnet process against SQLite databases made
 * here, checking the JSON it writes and its exit codes. RunReader and CreateDatabase are public
 * and static so the Selmetra 810 converter tests make their databases and run the reader the same
 * way.
 */
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace DataDownloader.Tests;

/// <summary>002 run as its own process, as 001 runs it.</summary>
public sealed class Selmetra810SdfReaderTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("sdfreader-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>Runs the built reader beside the test assembly and returns its exit code.</summary>
    public static int RunReader(params string[] args)
    {
        // Both output streams are redirected and read to the end before waiting, so the child does
        // not stall on a full pipe. What it prints is discarded; only the exit code is returned.
        var start = new ProcessStartInfo("dotnet") { RedirectStandardError = true, RedirectStandardOutput = true };
        // The reader DLL is expected in the test output folder, beside the test assembly.
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Selmetra810SdfReader.dll"));
        foreach (string arg in args)
        {
            start.ArgumentList.Add(arg);
        }

        using Process process = Process.Start(start)!;
        process.StandardOutput.ReadToEnd();
        process.StandardError.ReadToEnd();
        process.WaitForExit();
        return process.ExitCode;
    }

    /// <summary>
    /// Makes a tester's database: the SQL Server Compact stand-in reads SQLite, so it is made as one, by
    /// <paramref name="sql"/> with its values as parameters.
    /// </summary>
    public static void CreateDatabase(string path, string sql, params (string Name, object Value)[] values)
    {
        // With Pooling=False, disposing the connection closes the file, so the reader process can
        // open it and Dispose can delete the folder.
        using var connection = new SqliteConnection($"Data Source={path};Pooling=False");
        connection.Open();
        using SqliteCommand command = connection.CreateCommand();
        // One command text may hold several statements, as callers pass the create and insert
        // statements together.
        command.CommandText = sql;
        foreach ((string name, object value) in values)
        {
            command.Parameters.AddWithValue(name, value);
        }

        command.ExecuteNonQuery();
    }

    [Fact]
    public void Exports_every_table_and_value_kind_to_json()
    {
        string database = Path.Combine(_folder, "tester.sdf");
        CreateDatabase(database,
            "CREATE TABLE Results (Id int, Label ntext, Reading float, Raw image, Note ntext, Taken datetime);" +
            "CREATE TABLE Sites (Name ntext);" +
            "INSERT INTO Results VALUES ($id, $label, $reading, $raw, NULL, $taken);" +
            "INSERT INTO Sites VALUES ($site);",
            ("$id", 42), ("$label", "say \"hi\"\n\u0001"), ("$reading", 2.5), ("$raw", new byte[] { 0x00, 0xab }),
            ("$taken", "2024-03-05 10:20:30.125"), ("$site", "North"));

        string output = Path.Combine(_folder, "out.json");
        Assert.Equal(0, RunReader("--database", database, "--out", output));

        using JsonDocument json = JsonDocument.Parse(File.ReadAllText(output));
        Assert.Equal("tester.sdf", json.RootElement.GetProperty("database").GetString());
        JsonElement[] tables = json.RootElement.GetProperty("tables").EnumerateArray().ToArray();
        Assert.Equal(new[] { "Results", "Sites" }, tables.Select(t => t.GetProperty("name").GetString()));
        Assert.Equal(
            new[] { "Id", "Label", "Reading", "Raw", "Note", "Taken" },
            tables[0].GetProperty("columns").EnumerateArray().Select(c => c.GetString()));
        // Expected mapping: integers and floats stay numbers, the blob becomes lowercase hex, NULL
        // becomes JSON null, and the datetime text returns in ISO form with T and milliseconds.
        JsonElement row = tables[0].GetProperty("rows")[0];
        Assert.Equal(42, row[0].GetInt32());
        Assert.Equal("say \"hi\"\n\u0001", row[1].GetString());
        Assert.Equal(2.5, row[2].GetDouble());
        Assert.Equal("00ab", row[3].GetString());
        Assert.Equal(JsonValueKind.Null, row[4].ValueKind);
        Assert.Equal("2024-03-05T10:20:30.125", row[5].GetString());
        Assert.Equal("North", tables[1].GetProperty("rows")[0][0].GetString());
    }

    [Fact]
    public void Exit_codes_tell_the_failures_apart()
    {
        string output = Path.Combine(_folder, "out.json");
        string notADatabase = Path.Combine(_folder, "notes.sdf");
        File.WriteAllText(notADatabase, "This is not a database file, only some text that fills a page.");

        // Without --out the reader exits with 1; a missing database gives 2; an existing file that
        // is not a database gives 3.
        Assert.Equal(1, RunReader("--database", notADatabase));
        Assert.Equal(2, RunReader("--database", Path.Combine(_folder, "missing.sdf"), "--out", output));
        Assert.Equal(3, RunReader("--database", notADatabase, "--out", output));
    }
}
