namespace SeldaLin.Primitives;

/// <summary>
/// One value from a QUARK-encoded message. Aggregates keep their contents as a
/// list of values, which may themselves be aggregates.
/// </summary>
public sealed record QuarkValue(
    QuarkType Type,
    double? Number = null,
    string? Text = null,
    IReadOnlyList<QuarkValue>? Items = null)
{
    /// <summary>True for the structure-ending sentinel of an indefinite list.</summary>
    public bool IsEnd => Type is QuarkType.AggregateEnd;

    /// <summary>The number as an <c>Int32</c>, truncating toward zero; zero when there is no number.</summary>
    public int AsInt => (int)(Number ?? 0);
}
