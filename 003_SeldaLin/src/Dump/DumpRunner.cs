using SeldaLin.Engine;
using SeldaLin.Output;

namespace SeldaLin.Dump;

/// <summary>One step finished, for a progress display.</summary>
public sealed record DumpProgress(int StepIndex, string Label, string Detail, bool Failed);

/// <summary>
/// A step's measured share of work: <see cref="Expected"/> is the number of transactions
/// the step plans, and <see cref="Completed"/> counts the transactions that actually
/// resolved.
/// </summary>
public sealed record StepActivity(string Label, int Completed, int Expected)
{
    /// <summary>False for a step whose count is a set rather than a fraction.</summary>
    public bool IsMeasured => Expected > 0;

    /// <summary>
    /// A zero or negative Expected prints only the count, e.g. "Scan: 7" instead of "Scan: 7 of 0",
    /// avoiding a meaningless fraction.
    /// </summary>
    public override string ToString()
        => IsMeasured ? $"{Label}: {Completed} of {Expected}" : $"{Label}: {Completed}";
}

/// <summary>Everything that varies between dump invocations, gathered so callers do not pass a long positional list.</summary>
public sealed record DumpSettings
{
    /// <summary>
    /// Required members must be set in the initializer, so a settings object can never reach the
    /// runner without a destination, port or timestamp.
    /// </summary>
    public required string OutputFolder { get; init; }
    public required string PortDescription { get; init; }
    public required string Timestamp { get; init; }
    /// <summary>
    /// Placeholder used when the caller names no version, so output still records some value.
    /// </summary>
    public string ToolVersion { get; init; } = "0.0.0";

    /// <summary>Skip the structured steps and inventory only the records the instrument holds.</summary>
    public bool RawOnly { get; init; }

    /// <summary>
    /// Re-deal the session when a step stops answering with one speed switch.
    /// </summary>
    /// <remarks>
    /// On by default. Disable for an interactive session, where the operator can retry by hand.
    /// </remarks>
    public bool AllowBaudSwitch { get; init; } = true;

    /// <summary>Called with progress for each step.</summary>
    public Action<DumpProgress>? OnProgress { get; init; }

    /// <summary>
    /// Called as each transaction of a measured step resolves.
    /// </summary>
    public Action<StepActivity>? OnActivity { get; init; }
}

/// <summary>Outcome of one dump invocation.</summary>
public sealed record DumpResult(
    DumpStatus Status,
    string OutputDirectory,
    IReadOnlyList<StepSummary> Steps);
