using System.Collections.Generic;

namespace IxveTec.Selmetra166x;

/// <summary>
///     One test step: its function and the result labels of its slots in storage order.
/// </summary>
internal sealed class Selmetra166xTestStep
{
    /// <summary>Initialises a new instance of the <see cref="Selmetra166xTestStep" /> class.</summary>
    /// <param name="function">The test function.</param>
    /// <param name="slots">The result labels in storage order.</param>
    public Selmetra166xTestStep(string function, string[] slots)
    {
        Function = function;
        Slots = slots;
    }

    /// <summary>The test function.</summary>
    public string Function { get; }

    /// <summary>The result labels in storage order.</summary>
    public string[] Slots { get; }
}

/// <summary>
///     The route from a test's step control code to its function and the result labels its results carry,
///     and which step codes are RCD steps.
/// </summary>
internal static class Selmetra166xTestSteps
{
    /// <summary>
    ///     The step code of the tripping Loop/Line measurement.
    /// </summary>
    private const string TripCode = "04";

    /// <summary>The connection setting <c>LPE</c>.</summary>
    private const string ConnectionLpe = "1";

    /// <summary>The Loop range whose first impedance is shown in milliohms.</summary>
    private const string MilliohmRange = "1";

    /// <summary>The insulation result slots.</summary>
    private static readonly string[] InsulationSlots =
    [
        "Rins (MOhm)",
        "Uins (V)",
    ];

    /// <summary>The no-trip Loop result slots.</summary>
    private static readonly string[] LoopNoTripSlots =
        ["Zs (Ohm)", "Ik PEFC (A)", "Zi (Ohm)", "Ik PSC (A)", "RE (Ohm)"];

    /// <summary>The tripping Loop result slots.</summary>
    private static readonly string[] LoopTripSlots =
        ["Zs (Ohm)", "Ik PEFC (A)", "Zs_max (Ohm)"];

    /// <summary>The line result slots.</summary>
    private static readonly string[] LineSlots =
        ["Zi (Ohm)", "Ik PSC (A)", "Zi_max (Ohm)"];

    /// <summary>The RCD trip-time result slots.</summary>
    private static readonly string[] RcdTimeSlots =
        ["Tmeas (ms)", "Vc (V)", "Itrip (mA)"];

    /// <summary>The RCD ramp result slots.</summary>
    private static readonly string[] RcdRampSlots =
        ["Imeas (mA)", "Vc (V)", "Tmeas (ms)"];

    /// <summary>The ordinal set of codes the connection setting retargets to the Loop or Line table.</summary>
    private static readonly HashSet<string> LoopOrLineCodes = new(StringComparer.Ordinal)
    {
        "03",
        "09",
        "69",
        TripCode,
    };

    /// <summary>The ordinal set of RCD step codes.</summary>
    private static readonly HashSet<string> RcdCodes = new(StringComparer.Ordinal)
    {
        "05",
        "15",
        "19",
        "79",
        "89",
        "99",
        "A9",
        "B9",
        "C9",
        "06",
        "29",
    };

    /// <summary>The step's control code mapped onto its function and result labels.</summary>
    private static readonly Dictionary<string, Selmetra166xTestStep> Steps = BuildSteps();

    /// <summary>Whether a control code is an RCD step.</summary>
    /// <param name="code">The control code.</param>
    /// <returns><see langword="true" /> for the RCD steps.</returns>
    public static bool IsRcd(string? code)
    {
        return code is not null && RcdCodes.Contains(code);
    }

    /// <summary>
    ///     Looks a test's control code up, applying the Loop/Line adjustments: trip for <c>4</c> and no-trip
    ///     otherwise, Loop at <c>LPE</c> and Line otherwise, and the milliohm first column on Loop range one.
    /// </summary>
    /// <param name="code">The control code.</param>
    /// <param name="f1">Setup control F1, the connection setting.</param>
    /// <param name="f4">Setup control F4, the Loop range.</param>
    /// <returns>The step: its function name and result labels in storage order.</returns>
    public static Selmetra166xTestStep Lookup(string? code, string? f1, string? f4)
    {
        if (code is null || !Steps.TryGetValue(code, out var step))
        {
            // An unknown or null code still returns a step, named with the raw code and with no
            // slots, so callers never get null.
            return new Selmetra166xTestStep("Unknown(" + code + ")", Array.Empty<string>());
        }

        // Only the Loop/Line codes depend on the setup controls; every other step comes back as
        // stored and shared.
        if (!LoopOrLineCodes.Contains(code))
        {
            return step;
        }

        var outcome = code == TripCode ? "trip" : "no-trip";
        string function;
        string[] slots;
        if (f1 == ConnectionLpe)
        {
            function = "Loop (" + outcome + ")";
            // The no-trip codes keep their five-slot table at LPE; only code 04 switches to the
            // three trip slots.
            slots = code == TripCode ? LoopTripSlots : step.Slots;
        }
        else
        {
            function = "Line (" + outcome + ")";
            // Away from LPE every Loop/Line code, trip or not, uses the Line slots.
            slots = LineSlots;
        }

        // The length check keeps WithMilliohmFirstSlot from indexing an empty array.
        if (f4 == MilliohmRange && slots.Length > 0)
        {
            slots = WithMilliohmFirstSlot(slots);
        }

        return new Selmetra166xTestStep(function, slots);
    }

    /// <summary>The first slot renamed from Ohm to milliohm.</summary>
    /// <param name="slots">The step's slots.</param>
    /// <returns>A copy of the slots whose first slot is named in milliohms.</returns>
    private static string[] WithMilliohmFirstSlot(string[] slots)
    {
        // The clone keeps the shared static slot arrays unchanged; for example "Zs (Ohm)" becomes
        // "Zs (mOhm)" only in the copy.
        var renamed = (string[])slots.Clone();
        renamed[0] = renamed[0].Replace("(Ohm)", "(mOhm)");
        return renamed;
    }

    /// <summary>The step control codes with their functions and result labels.</summary>
    private static Dictionary<string, Selmetra166xTestStep> BuildSteps()
    {
        Dictionary<string, Selmetra166xTestStep> steps = new(StringComparer.Ordinal);

        // The codes here must match LoopOrLineCodes and RcdCodes in the sets above, or lookups and
        // RCD checks will disagree.
        Add(steps, new[] { "00" }, "Voltage", new[] { "Vac (V)", "Frequency (Hz)" });
        Add(
            steps,
            new[] { "01", "39", "49", "59", "D9", "E9", "F9" },
            "Insulation (RISO)",
            InsulationSlots);
        Add(steps, new[] { "02" }, "Continuity (RPE)", new[] { "Rlow (Ohm)", "R+ (Ohm)", "R- (Ohm)" });
        Add(steps, new[] { "03", "09", "69" }, "Loop", LoopNoTripSlots);
        // Code 04 is stored as Line here, but Lookup always renames it from F1, so this name is
        // only a placeholder.
        Add(steps, new[] { TripCode }, "Line", LineSlots);
        Add(
            steps,
            new[] { "05", "15", "19", "79", "89", "99", "A9", "B9", "C9" },
            "RCD trip time",
            RcdTimeSlots);
        Add(steps, new[] { "06", "29" }, "RCD ramp (trip current)", RcdRampSlots);
        Add(steps, new[] { "07" }, "Phase sequence", new[] { "sequence" });
        Add(steps, new[] { "08" }, "Earth", new[] { "RE (Ohm)" });

        return steps;
    }

    /// <summary>Registers one function and its slots under every code that names it.</summary>
    /// <param name="steps">The table being filled.</param>
    /// <param name="codes">The codes the step answers to.</param>
    /// <param name="function">The test function.</param>
    /// <param name="slots">The result labels in storage order.</param>
    private static void Add(
        Dictionary<string, Selmetra166xTestStep> steps,
        string[] codes,
        string function,
        string[] slots)
    {
        Selmetra166xTestStep step = new(function, slots);
        foreach (var code in codes)
        {
            // A later Add with the same code would silently replace the earlier entry; every code
            // here appears only once.
            steps[code] = step;
        }
    }
}
