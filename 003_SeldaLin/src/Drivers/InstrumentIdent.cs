using SeldaLin.Engine;

namespace SeldaLin.Drivers;

/// <summary>How an instrument is reached and told apart: its link, its pacing and its identify command.</summary>
public sealed record InstrumentIdent
{
    /// <summary>The models the driver is written for; the first names a passive instrument.</summary>
    public required IReadOnlyList<string> Models { get; init; }

    public InstrumentTransportKind Transport { get; init; } = InstrumentTransportKind.Serial;

    /// <summary>The serial line settings; only a serial instrument uses them.</summary>
    public LineSettings Line { get; init; } = LineSettings.N81At9600;

    public required Pacing Pacing { get; init; }

    /// <summary>The USB ids of a <see cref="InstrumentTransportKind.UsbHid"/> instrument.</summary>
    public HidIds? Hid { get; init; }

    /// <summary>The address of a <see cref="InstrumentTransportKind.WiFiHttp"/> instrument.</summary>
    public NetworkEndpoint? Network { get; init; }

    /// <summary>
    /// The command whose reply <see cref="IInstrumentDriver.ParseIdentity"/> reads; null for an
    /// instrument that cannot be asked.
    /// </summary>
    public CmdSpec? Identify { get; init; }

    /// <summary>
    /// An instrument that only transmits on its own (when its send key is pressed) has no identify
    /// command.
    /// </summary>
    public bool IsPassive => Identify is null;
}
