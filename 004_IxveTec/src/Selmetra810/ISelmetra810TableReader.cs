using System.Text.Json.Nodes;

namespace IxveTec.Selmetra810;

/// <summary>One table of a Selmetra 810 database or log.</summary>
/// <param name="Name">The table's name.</param>
/// <param name="Columns">The column names, in order.</param>
/// <param name="Rows">One array per row, one JSON value per column.</param>
public sealed record Selmetra810Table(string Name, IReadOnlyList<string> Columns, IReadOnlyList<JsonArray> Rows);

/// <summary>Tabular access to a Selmetra 810 database, whatever reads it.</summary>
public interface ISelmetra810TableReader
{
    /// <summary>Every table, in the order the database lists them.</summary>
    IReadOnlyList<Selmetra810Table> Tables { get; }
}
