using System.Diagnostics;
using System.Text.Json;

namespace IxveTec.Selmetra810;

/// <summary>
/// Reads a database through the Selmetra 810 reader program (Selmetra810SdfReader), which exports
/// every table to a JSON file that is then read back.
/// </summary>
public sealed class SdfProcessTableReader : ISelmetra810TableReader
{
    /// <summary>The reader program's exit codes (its usage text lists them).</summary>
    private const int ExitOk = 0;
    private const int ExitFileNotFound = 2;
    private const int ExitCannotOpen = 3;

    /// <summary>Runs the reader program on <paramref name="databasePath"/> and reads its export.</summary>
    /// <param name="databasePath">The database to read.</param>
    /// <param name="readerPath">The reader program.</param>
    /// <exception cref="Selmetra810FormatException">The file cannot be opened as a database.</exception>
    /// <exception cref="FileNotFoundException">The database file does not exist.</exception>
    /// <exception cref="InvalidOperationException">The reader program is missing.</exception>
    /// <exception cref="IOException">The reader program failed otherwise.</exception>
    public SdfProcessTableReader(string databasePath, string readerPath)
    {
        if (!File.Exists(readerPath))
        {
            throw new InvalidOperationException(
                "The Selmetra 810 database reader is missing:" + Environment.NewLine + readerPath +
                Environment.NewLine + Environment.NewLine + "Reinstall the application to restore it.");
        }

        string output = Path.Combine(Path.GetTempPath(), "selmetra810-" + Guid.NewGuid().ToString("N") + ".json");
        try
        {
            var start = new ProcessStartInfo(readerPath) { CreateNoWindow = true, RedirectStandardError = true };
            start.ArgumentList.Add("--database");
            start.ArgumentList.Add(databasePath);
            start.ArgumentList.Add("--out");
            start.ArgumentList.Add(output);

            using Process process = Process.Start(start)!;
            string error = process.StandardError.ReadToEnd().Trim();
            process.WaitForExit();

            // On failure the reader program leaves a partial output file, which is never read.
            Tables = process.ExitCode switch
            {
                ExitOk => ReadExport(output),
                ExitFileNotFound => throw new FileNotFoundException(error, databasePath),
                ExitCannotOpen => throw new Selmetra810FormatException(
                    "This file could not be opened as a Selmetra 810 database." + Environment.NewLine + error),
                _ => throw new IOException(
                    $"The Selmetra 810 database reader failed (exit code {process.ExitCode})." + Environment.NewLine + error),
            };
        }
        finally
        {
            File.Delete(output);
        }
    }

    /// <inheritdoc />
    public IReadOnlyList<Selmetra810Table> Tables { get; }

    private static IReadOnlyList<Selmetra810Table> ReadExport(string path)
    {
        using FileStream json = File.OpenRead(path);
        return JsonSerializer.Deserialize<Selmetra810JsonDocument>(json, Selmetra810JsonDocument.Options)!.Tables;
    }
}
