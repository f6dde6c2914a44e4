using System.Collections.Generic;

namespace IxveTec.Selmetra166x;

/// <summary>
///     The 166x Zmax relabelling post-pass: a later no-trip Loop row of the same test with the Zmax setting is
///     the Zmax calculation result, relabelled <c>Loop Zmax (no-trip)</c>, its results the Zs_max and Zi_max in its first two
///     raw values.
/// </summary>
internal static class Selmetra166xZmaxRelabeler
{
    /// <summary>The setting-control value that turns the Zmax calculation on.</summary>
    private const string ZmaxOn = "1";

    /// <summary>The no-trip Loop step codes.</summary>
    private static readonly HashSet<string> NoTripLoopCodes = new(StringComparer.Ordinal)
    {
        "03",
        "09",
        "69",
    };

    /// <summary>
    ///     Relabels every later no-trip Loop row with the Zmax setting whose remaining raw values are zero, in
    ///     place; the earliest row of a grouping keeps its ordinary Loop reading.
    /// </summary>
    /// <param name="records">The decoded records, in test-table row order.</param>
    public static void Relabel(List<Selmetra166xRecord>? records)
    {
        if (records is null)
        {
            return;
        }

        // The rows of one test, in row order, keyed by their identifying fields.
        Dictionary<string, List<Selmetra166xRecord>> groups = new(StringComparer.Ordinal);
        // keyOrder keeps groups in first-seen row order, since the dictionary gives no order.
        List<string> keyOrder = new();
        foreach (var record in records)
        {
            // Only no-trip Loop rows with the Zmax setting on are grouped; all other rows are left
            // as they are.
            if (NoTripLoopCodes.Contains(record.TestStepCode) && record.F3 == ZmaxOn)
            {
                string key = Key(record);
                List<Selmetra166xRecord>? group;
                if (!groups.TryGetValue(key, out group))
                {
                    group = new List<Selmetra166xRecord>();
                    groups.Add(key, group);
                    keyOrder.Add(key);
                }

                group.Add(record);
            }
        }

        foreach (var key in keyOrder)
        {
            List<Selmetra166xRecord> group = groups[key];

            // The earliest is an ordinary no-trip reading; only later rows relabel.
            if (group.Count < 2)
            {
                continue;
            }

            // The loop starts at index 1, so the first row of each group is never relabelled.
            for (var i = 1; i < group.Count; i++)
            {
                RelabelMaximumNode(group[i]);
            }
        }
    }

    /// <summary>Relabels one later no-trip Loop row only when every raw value after the first two is zero.</summary>
    /// <param name="record">The row.</param>
    private static void RelabelMaximumNode(Selmetra166xRecord record)
    {
        // A row with a nonzero value past the first two is kept as an ordinary Loop reading.
        for (var i = 2; i < record.RawValues.Count; i++)
        {
            if (record.RawValues[i] != 0)
            {
                return;
            }
        }

        record.Function = "Loop Zmax (no-trip)";
        // The row must have at least two raw values and scale bytes, or these indexes throw.
        record.Results = new List<Selmetra166xResultSlot>
        {
            new(
                "Zs_max (Ohm)",
                Selmetra166xResultScaling.Apply(record.RawValues[0], record.ScaleBytes[0], false)),
            new(
                "Zi_max (Ohm)",
                Selmetra166xResultScaling.Apply(record.RawValues[1], record.ScaleBytes[1], false)),
        };
        record.SlotOf = new List<Selmetra166xSlotIndex>
        {
            new("Zs_max (Ohm)", 0),
            new("Zi_max (Ohm)", 1),
        };
        record.ExtraValues = new List<Selmetra166xResultSlot>();
    }

    /// <summary>The five identifying fields.</summary>
    /// <param name="record">The row.</param>
    /// <returns>The grouping key.</returns>
    private static string Key(Selmetra166xRecord record)
    {
        // The "/" separator keeps fields apart, but a field that itself contains "/" can make two
        // different rows share a key.
        return record.Site + "/"
            + record.Board + "/"
            + record.Circuit + "/"
            + record.TestId + "/"
            + record.TimestampUnix;
    }
}
