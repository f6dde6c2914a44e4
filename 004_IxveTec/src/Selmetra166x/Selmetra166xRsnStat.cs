using System.Globalization;

namespace IxveTec.Selmetra166x;

/// <summary>
///     A stat word's test-type nibble, Auto sub-test and documented high-byte status flags: the test type is the
///     low nibble and the Auto sub-test the high nibble, read whenever the high nibble is set or the test type is Auto.
/// </summary>
internal static class Selmetra166xRsnStat
{
    /// <summary>
    ///     The mask of the bits the high byte's documented status flags cover, <c>0xC0</c>; the
    ///     remaining six bits are undocumented and reported from the raw value against the mask.
    /// </summary>
    private const int DocumentedHighBits = 0xC0;

    /// <summary>The low nibble's <c>nibble → name</c> test type.</summary>
    private static readonly Dictionary<int, string> TestTypes = new()
    {
        [0] = "volts",
        [1] = "insulation",
        [2] = "continuity",
        [3] = "loop_no_trip",
        [4] = "loop_trip",
        [5] = "rcd_time",
        [6] = "rcd_ramp",
        [7] = "phase",
        [8] = "earth",
        [9] = "auto",
    };

    /// <summary>The high nibble's <c>masked value → name</c> Auto sub-test.</summary>
    private static readonly Dictionary<int, string> AutoSubtests = new()
    {
        [0x00] = "loop",
        [0x10] = "rcd_time",
        [0x20] = "rcd_ramp",
        [0x30] = "insulation_ln",
        [0x40] = "insulation_lpe",
        [0x50] = "insulation_npe",
        [0x60] = "auto_rcd_loop",
        [0x70] = "auto_rcd_time_x1/2_0deg",
        [0x80] = "auto_rcd_time_x1/2_180deg",
        [0x90] = "auto_rcd_time_x1_0deg",
        [0xA0] = "auto_rcd_time_x1_180deg",
        [0xB0] = "auto_rcd_time_x5_0deg",
        [0xC0] = "auto_rcd_time_x5_180deg",
        [0xD0] = "auto_rcd_insulation_ln",
        [0xE0] = "auto_rcd_insulation_lpe",
        [0xF0] = "auto_rcd_insulation_npe",
    };

    /// <summary>The high byte's documented <c>name, bit value</c> status flags.</summary>
    private static readonly (string Name, int Bit)[] HighByteFlags =
    {
        ("ul_limit_25", 0x80),
        ("ln_swapped", 0x40),
    };

    /// <summary>
    ///     Reads a stat code's test-type nibble and Auto sub-test.
    /// </summary>
    /// <param name="code">The stat code as hex, or <see langword="null" /> for none.</param>
    /// <param name="testType">The low nibble's test-type meaning; <see langword="null" /> when unknown.</param>
    /// <param name="autoSubtest">
    ///     The high nibble's Auto sub-test; <see langword="null" /> when the high nibble is zero outside an
    ///     Auto test.
    /// </param>
    public static void DecodeCode(string? code, out string? testType, out string? autoSubtest)
    {
        testType = null;
        autoSubtest = null;

        // A code that is null or not hex leaves both outputs null.
        if (code is null || !int.TryParse(
                code,
                NumberStyles.HexNumber,
                CultureInfo.InvariantCulture,
                out var value))
        {
            return;
        }

        // A nibble not in the map leaves the name absent.
        testType = TestTypes.TryGetValue(value & 0xF, out var knownType) ? knownType : null;

        // The high nibble is kept in place, so it is 0x00 to 0xF0 and matches the sub-test keys
        // directly; for example 0x39 gives "auto" and "insulation_ln".
        var high = value & 0xF0;
        // A zero high nibble is the "loop" sub-test only in an Auto test; outside Auto it means no
        // sub-test.
        if (high == 0 && testType != "auto")
        {
            return;
        }

        // Every masked high nibble from 0x00 to 0xF0 has a key, so a parsed code with a sub-test
        // always gets a name.
        autoSubtest = AutoSubtests.TryGetValue(high, out var subtest) ? subtest : null;
    }

    /// <summary>
    ///     Reads a high byte's documented status flags and, against the mask of the flags it documents,
    ///     the undocumented remainder of its raw value.
    /// </summary>
    /// <param name="highByteHex">The high byte as hex.</param>
    /// <returns>The set flags in documented order; a synthetic undocumented-bits flag is last when set.</returns>
    public static List<string> DecodeHighByte(string highByteHex)
    {
        var flags = Selmetra166xResultFlags.Decode(highByteHex, HighByteFlags);

        // The mask complement keeps only the undocumented bits.
        if (!int.TryParse(highByteHex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value))
        {
            return flags;
        }

        // For example 0xC5 keeps 0x05 and adds "undocumented_bits_0x05" after the documented
        // flags.
        var undocumented = value & ~DocumentedHighBits;
        if (undocumented != 0)
        {
            flags.Add("undocumented_bits_0x" + undocumented.ToString("X2", CultureInfo.InvariantCulture));
        }

        return flags;
    }
}
