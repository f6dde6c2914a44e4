/*
 * UART baud, data bits, parity and flow; presets are 8 data bits, no parity.
 */
namespace SeldaLin.Drivers;

/// UART line settings.
public readonly record struct LineSettings(int Baud, int DataBits, LineParity Parity, LineFlow Flow)
{
    public static LineSettings N81At9600 { get; } = new(9600, 8, LineParity.None, LineFlow.None);
    /// <summary>
    /// Same as N81At9600 but with software flow control.
    /// </summary>
    public static LineSettings N81At9600XonXoff { get; } = new(9600, 8, LineParity.None, LineFlow.Software);
    public static LineSettings N81At115200 { get; } = new(115200, 8, LineParity.None, LineFlow.None);
}
