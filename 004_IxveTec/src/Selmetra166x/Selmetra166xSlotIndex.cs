using System.Text.Json;
using System.Text.Json.Serialization;

namespace IxveTec.Selmetra166x;

/// <summary>
///     One entry of a record's <c>slot_of</c> map from a result label to its slot.
/// </summary>
public sealed class Selmetra166xSlotIndex
{
    /// <summary>Initialises a new instance of the <see cref="Selmetra166xSlotIndex" /> class.</summary>
    /// <param name="name">The result label.</param>
    /// <param name="slot">The zero-based result slot it indexes.</param>
    public Selmetra166xSlotIndex(string name, int slot)
    {
        Name = name;
        Slot = slot;
    }

    /// <summary>The result label.</summary>
    public string Name { get; }

    /// <summary>The zero-based result slot it indexes.</summary>
    public int Slot { get; }
}

/// <summary>
///     A decoded status flag set with its key.
/// </summary>
public sealed class Selmetra166xStatusFlagSet
{
    /// <summary>Initialises a new instance of the <see cref="Selmetra166xStatusFlagSet" /> class.</summary>
    /// <param name="name">The flag set's key.</param>
    /// <param name="flags">The set flags; <see langword="null" /> as none.</param>
    public Selmetra166xStatusFlagSet(string name, List<string>? flags)
    {
        Name = name;
        // A null flag list becomes an empty list, so Flags is never null.
        Flags = flags ?? new List<string>();
    }

    /// <summary>The flag set's key.</summary>
    public string Name { get; }

    /// <summary>The set flags.</summary>
    public List<string> Flags { get; }
}

/// <summary>
///     Reads and writes the <c>slot_of</c> map as a JSON object whose keys are the result labels and whose
///     values are the slots.
/// </summary>
internal sealed class Selmetra166xSlotIndexListJsonConverter : JsonConverter<List<Selmetra166xSlotIndex>>
{
    public override List<Selmetra166xSlotIndex> Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        if (reader.TokenType != JsonTokenType.StartObject)
        {
            throw new JsonException("A 166x slot index map must be a JSON object.");
        }

        var items = new List<Selmetra166xSlotIndex>();
        while (reader.Read())
        {
            if (reader.TokenType == JsonTokenType.EndObject)
            {
                return items;
            }

            // Each pass reads one property name and then its value; the loop expects a well-formed
            // object of name and integer pairs.
            var name = reader.GetString();
            reader.Read();
            // A non-integer value makes GetInt32 throw, and a repeated name becomes a second entry
            // rather than replacing the first.
            items.Add(new Selmetra166xSlotIndex(name!, reader.GetInt32()));
        }

        throw new JsonException("Unterminated 166x slot index map.");
    }

    public override void Write(
        Utf8JsonWriter writer,
        List<Selmetra166xSlotIndex> value,
        JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        if (value is not null)
        {
            foreach (var item in value)
            {
                // List order becomes key order, and duplicate names are written as duplicate keys.
                writer.WriteNumber(item.Name, item.Slot);
            }
        }

        writer.WriteEndObject();
    }
}

/// <summary>
///     Reads and writes the status flag sets as a JSON object whose keys are the sets' names and whose values
///     are arrays of the set flags.
/// </summary>
internal sealed class Selmetra166xStatusFlagSetListJsonConverter : JsonConverter<List<Selmetra166xStatusFlagSet>>
{
    public override List<Selmetra166xStatusFlagSet> Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        if (reader.TokenType != JsonTokenType.StartObject)
        {
            throw new JsonException("A 166x status flag map must be a JSON object.");
        }

        var items = new List<Selmetra166xStatusFlagSet>();
        while (reader.Read())
        {
            if (reader.TokenType == JsonTokenType.EndObject)
            {
                return items;
            }

            var name = reader.GetString();
            // This moves onto the StartArray token; the inner loop then reads the string flags up
            // to EndArray.
            reader.Read();
            var flags = new List<string>();
            // If the reader runs out inside an array, the inner loop stops and the outer loop's
            // next Read fails, so it ends in the unterminated-map exception.
            while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
            {
                flags.Add(reader.GetString()!);
            }

            items.Add(new Selmetra166xStatusFlagSet(name!, flags));
        }

        throw new JsonException("Unterminated 166x status flag map.");
    }

    public override void Write(
        Utf8JsonWriter writer,
        List<Selmetra166xStatusFlagSet> value,
        JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        if (value is not null)
        {
            foreach (var item in value)
            {
                writer.WriteStartArray(item.Name);
                foreach (var flag in item.Flags)
                {
                    writer.WriteStringValue(flag);
                }

                writer.WriteEndArray();
            }
        }

        writer.WriteEndObject();
    }
}
