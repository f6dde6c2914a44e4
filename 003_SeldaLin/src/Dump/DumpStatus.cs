namespace SeldaLin.Dump;

/// <summary>How a dump ended.</summary>
public enum DumpStatus
{
    /// <summary>Every step ran and decoded.</summary>
    Complete,

    /// <summary>Some of the download did not complete; what arrived has been saved.</summary>
    PartialDump,

    /// <summary>Everything arrived, but part of it could not be decoded; the raw data has been saved.</summary>
    ParseIncomplete,
}
