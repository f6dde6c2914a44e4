namespace SeldaLin.Drivers;

/// Spec's TransferDataCable (Standard Commands p.3-342).
public sealed record BaudSwitch
{
    /// <summary>
    /// Setup steps precede the speed change; Verify must pass at NewBaud.
    /// </summary>
    public IReadOnlyList<DumpStep> Setup { get; init; } = [];              // SBX calibrate-inhibit on/off, balance setup, etc.
    public required int NewBaud { get; init; }
    public required DumpStep Verify { get; init; }                         // usually the "SBI Status" step
    public IReadOnlyList<DumpStep> Restore { get; init; } = [];
    /// <summary>
    /// Restore and OriginalBaud bring the line back after the transfer.
    /// </summary>
    public required int OriginalBaud { get; init; }
}
