using System.Globalization;

namespace SeldaLin.Decode;

/// <summary>
/// One decoded table of a dump: the rows of one CSV file, with its attributes and any files it
/// carries.
/// </summary>
public sealed record DecodedSession
{
    /// <summary>What the table holds, e.g. <c>log_records</c>; it names the CSV file.</summary>
    public required string Kind { get; init; }

    /// <summary>Tells tables of one kind apart; 0 alone gives the bare file name.</summary>
    public int Index { get; init; }

    /// <summary>Name and value pairs about the table as a whole.</summary>
    public IReadOnlyDictionary<string, string> Attributes { get; init; } = new Dictionary<string, string>();

    /// <summary>Files extracted from the reply, by file name.</summary>
    public IReadOnlyDictionary<string, byte[]> Blobs { get; init; } = new Dictionary<string, byte[]>();

    /// <summary>The CSV header; empty when the session has no table.</summary>
    public IReadOnlyList<string> Columns { get; init; } = [];

    /// <summary>The CSV rows, one cell per column.</summary>
    public IReadOnlyList<IReadOnlyList<DecodedCell>> Rows { get; init; } = [];
}

/// <summary>One value in a decoded row; null is an empty field.</summary>
public readonly record struct DecodedCell(object? Value)
{
    /// <summary>The value as CSV text, culture-invariant.</summary>
    public string Render() => Convert.ToString(Value, CultureInfo.InvariantCulture) ?? string.Empty;
}
