namespace SeldaLin.Drivers;

/// <summary>UART flow control.</summary>
public enum LineFlow
{
    None,

    /// <summary>XON/XOFF.</summary>
    Software,

    /// <summary>RTS/CTS hardware handshake.</summary>
    RtsCts,
}
