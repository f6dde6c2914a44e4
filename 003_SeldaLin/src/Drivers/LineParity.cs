/*
 * Lists the three parity settings a UART line can be given.
 */
namespace SeldaLin.Drivers;

/// <summary>UART parity.</summary>
public enum LineParity
{
    None,
    Even,
    Odd,
}
