/*
 * Carries one dump step: a label, a kind, an optional context value, the command spec, a run mode
 * that defaults to a single send, and a Required flag.
 */
namespace SeldaLin.Drivers;

using SeldaLin.Engine;

public sealed record DumpStep
{
    public required string Label { get; init; }                            // "MMB Org List"
    public required string Kind { get; init; }                             // "CLA" or a wire mnemonic, no ".Dmm0"
    public long Context { get; init; }                                     // .InstId / .QueryInstId suffix, 0 = none
    public required CmdSpec Spec { get; init; }
    public StepMode Mode { get; init; } = StepMode.Once.Instance;
    public bool Required { get; init; }

    /// <summary>
    /// Label simply repeats kind, and Context stays 0.
    /// </summary>
    public static DumpStep Simple(string kind, CmdSpec spec, StepMode mode, bool required) => new()
    {
        Label = kind,
        Kind = kind,
        Spec = spec,
        Mode = mode,
        Required = required,
    };
}
