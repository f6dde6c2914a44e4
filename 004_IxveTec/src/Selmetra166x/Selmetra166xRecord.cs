using System.Text.Json.Serialization;

namespace IxveTec.Selmetra166x;

/// <summary>
///     One row of the 166x test table: what the download stores, then what the exporter decodes from it.
/// </summary>
public sealed class Selmetra166xRecord
{
    /// <summary>The site number.</summary>
    public int Site { get; set; }

    /// <summary>The distribution board number.</summary>
    public int Board { get; set; }

    /// <summary>The circuit number.</summary>
    public int Circuit { get; set; }

    /// <summary>The test number.</summary>
    public int TestId { get; set; }

    /// <summary>When the test ran, in seconds since 1970-01-01 UTC.</summary>
    public long TimestampUnix { get; set; }

    /// <summary>The stat word's low byte as two hex digits: the test step's control code, such as <c>"03"</c>.</summary>
    public string TestStepCode { get; set; } = string.Empty;

    /// <summary>The stat word's high byte, the status flags, as two hex digits.</summary>
    public string StatHighByte { get; set; } = string.Empty;

    /// <summary>Setup control F1, the connection setting.</summary>
    public string F1 { get; set; } = string.Empty;

    /// <summary>Setup control F2.</summary>
    public string F2 { get; set; } = string.Empty;

    /// <summary>Setup control F3, the Zmax setting.</summary>
    public string F3 { get; set; } = string.Empty;

    /// <summary>Setup control F4, the Loop range.</summary>
    public string F4 { get; set; } = string.Empty;

    /// <summary>The stored result values, unscaled, in slot order.</summary>
    public List<long> RawValues { get; set; } = new();

    /// <summary>The scale byte of each raw value: its number of decimal places.</summary>
    public List<byte> ScaleBytes { get; set; } = new();

    /// <summary>Whether the record failed its checksum; it is kept and exported all the same.</summary>
    public bool CrcBad { get; set; }

    /// <summary>The test type that the step code's low nibble names.</summary>
    public string? TestType { get; set; }

    /// <summary>The Auto sub-test that the step code's high nibble names.</summary>
    public string? AutoSubtest { get; set; }

    /// <summary>The test function.</summary>
    public string Function { get; set; } = string.Empty;

    /// <summary>The labelled, scaled results.</summary>
    public List<Selmetra166xResultSlot> Results { get; set; } = new();

    /// <summary>Each result label's slot.</summary>
    [JsonConverter(typeof(Selmetra166xSlotIndexListJsonConverter))]
    public List<Selmetra166xSlotIndex> SlotOf { get; set; } = new();

    /// <summary>The nonzero values stored past the step's labelled slots.</summary>
    public List<Selmetra166xResultSlot> ExtraValues { get; set; } = new();

    /// <summary>The decoded status flags, by flag set.</summary>
    [JsonConverter(typeof(Selmetra166xStatusFlagSetListJsonConverter))]
    public List<Selmetra166xStatusFlagSet> StatusFlags { get; set; } = new();
}

/// <summary>A labelled result of a record.</summary>
public sealed class Selmetra166xResultSlot
{
    /// <summary>Initialises a new instance of the <see cref="Selmetra166xResultSlot" /> class.</summary>
    /// <param name="label">The result label.</param>
    /// <param name="value">The scaled value.</param>
    public Selmetra166xResultSlot(string label, Selmetra166xResultValue value)
    {
        Label = label;
        Value = value;
    }

    /// <summary>The result label.</summary>
    public string Label { get; }

    /// <summary>The scaled value.</summary>
    public Selmetra166xResultValue Value { get; }
}
