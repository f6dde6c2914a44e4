namespace SeldaLin.Transport;

/// <summary>
/// One direction of a captured exchange: what the tool wrote, what the meter
/// said, or that the receive buffer was cleared.
/// </summary>
public enum CaptureDirection
{
    /// <summary>Bytes the tool wrote.</summary>
    Tx,
    /// <summary>Bytes the meter sent.</summary>
    Rx,
    /// <summary>The receive buffer was cleared.</summary>
    Clear,
    /// <summary>The baud rate was changed mid-session.</summary>
    Baud,
}
