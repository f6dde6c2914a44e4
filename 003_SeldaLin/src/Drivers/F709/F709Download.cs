namespace SeldaLin.Drivers.F709;

/// <summary>What an <see cref="F709Driver"/> downloads from the 709H.</summary>
public enum F709Download
{
    /// <summary>The HART data log and the configuration log stored on the instrument.</summary>
    HartLogs,

    /// <summary>The reading shown on the meter, once a second until Stop.</summary>
    LiveMonitor,
}
