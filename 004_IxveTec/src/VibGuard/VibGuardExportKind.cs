namespace IxveTec.VibGuard;

/// <summary>Which of the two VIBGUARD exports an archive was.</summary>
public enum VibGuardExportKind
{
    /// <summary>The signal data: one document per recorded channel, each holding its samples.</summary>
    Signal,

    /// <summary>The trend data: single values over time, written as one CSV file.</summary>
    Trend,
}
