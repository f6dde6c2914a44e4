using System.Text.Json;
using System.Text.Json.Nodes;

namespace IxveTec.Selmetra810;

/// <summary>Why a Selmetra 810 file could not be exported, as a sentence the technician can act on.</summary>
public sealed class Selmetra810FormatException : Exception
{
    /// <param name="message">What was wrong with the file.</param>
    public Selmetra810FormatException(string message)
        : base(message)
    {
    }

    /// <param name="message">What was wrong with the file.</param>
    /// <param name="innerException">The error that caused it.</param>
    public Selmetra810FormatException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}

/// <summary>
/// The JSON document the reader program writes and the exporter writes in turn:
/// <c>{"database": file name, "tables": [{"name", "columns", "rows"}]}</c>.
/// </summary>
internal sealed record Selmetra810JsonDocument(string Database, IReadOnlyList<Selmetra810Table> Tables)
{
    /// <summary>Lower-case property names, as the reader program writes them.</summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);
}

/// <summary>
/// Writes a Selmetra 810 tester's data to one JSON file: every table of its database, or the
/// measurement log as one table.
/// </summary>
public sealed class Selmetra810JsonExporter
{
    private readonly Func<string, Selmetra810ContainerInfo, ISelmetra810TableReader?> _openReader;

    /// <param name="openReader">
    /// Opens a reader for the file at the given path, or returns <see langword="null"/> for a
    /// container that is read without one (a measurement log).
    /// </param>
    public Selmetra810JsonExporter(Func<string, Selmetra810ContainerInfo, ISelmetra810TableReader?> openReader)
    {
        _openReader = openReader;
    }

    /// <summary>
    /// Identifies <paramref name="sourcePath"/>, reads its tables and writes them to
    /// <paramref name="destinationPath"/>. Nothing is written when reading fails.
    /// </summary>
    /// <exception cref="FileNotFoundException">The source file does not exist.</exception>
    public void ExportToJsonFile(string sourcePath, string destinationPath)
    {
        Selmetra810ContainerInfo container = Selmetra810ContainerInfo.Identify(sourcePath);
        IReadOnlyList<Selmetra810Table> tables =
            _openReader(sourcePath, container)?.Tables ?? ReadMeasurementLog(sourcePath);

        using FileStream output = File.Create(destinationPath);
        JsonSerializer.Serialize(
            output,
            new Selmetra810JsonDocument(Path.GetFileName(sourcePath), tables),
            Selmetra810JsonDocument.Options);
    }

    /// <summary>
    /// Reads a measurement log as one table named after the file: the first line holds the column
    /// names, each further line one row. Fields stay text; empty lines are skipped.
    /// </summary>
    private static IReadOnlyList<Selmetra810Table> ReadMeasurementLog(string path)
    {
        List<string[]> lines = File.ReadLines(path).Where(line => line.Length > 0).Select(line => line.Split(',')).ToList();
        List<JsonArray> rows = lines.Skip(1)
            .Select(fields => new JsonArray(fields.Select(field => (JsonNode?)JsonValue.Create(field)).ToArray()))
            .ToList();
        return [new Selmetra810Table(Path.GetFileNameWithoutExtension(path), lines.FirstOrDefault() ?? [], rows)];
    }
}
