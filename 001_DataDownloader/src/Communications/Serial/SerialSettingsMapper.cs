using System.IO.Ports;
using DataDownloader.Models;

namespace DataDownloader.Communications.Serial;

/// <summary>Turns the catalogue's <see cref="SerialSettings"/> into what <see cref="SerialPort"/> takes.</summary>
public static class SerialSettingsMapper
{
    /// <summary>
    /// A port set up as <paramref name="settings"/> say, not yet opened. <see cref="SerialSettings.Timeout"/> becomes
    /// both the read and the write timeout, in milliseconds.
    /// </summary>
    public static SerialPort CreatePort(SerialSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        return new SerialPort(settings.SerialPort, settings.BaudRate, ToParity(settings.Parity), settings.DataBits, ToStopBits(settings.StopBits))
        {
            Handshake = ToHandshake(settings.Handshake),
            DtrEnable = settings.DtrEnable,
            RtsEnable = settings.RtsEnable,
            ReadTimeout = settings.Timeout,
            WriteTimeout = settings.Timeout,
        };
    }

    /// <summary>The characters a terminator option stands for.</summary>
    public static string ToTerminatorString(TerminatorOption terminator) => terminator switch
    {
        TerminatorOption.LF => "\n",
        TerminatorOption.CR => "\r",
        TerminatorOption.CRLF => "\r\n",
        _ => throw new ArgumentOutOfRangeException(nameof(terminator), terminator, "Unknown terminator."),
    };

    private static Parity ToParity(ParityOption parity) => parity switch
    {
        ParityOption.Even => Parity.Even,
        ParityOption.Odd => Parity.Odd,
        ParityOption.Mark => Parity.Mark,
        ParityOption.Space => Parity.Space,
        _ => Parity.None,
    };

    /// <summary>1, 1.5 and 2 stop bits; any other number is refused rather than rounded.</summary>
    private static StopBits ToStopBits(double stopBits) => stopBits switch
    {
        1.0 => StopBits.One,
        1.5 => StopBits.OnePointFive,
        2.0 => StopBits.Two,
        _ => throw new ArgumentOutOfRangeException(nameof(stopBits), stopBits, "Stop bits must be 1, 1.5 or 2."),
    };

    private static Handshake ToHandshake(HandshakeOption handshake) => handshake switch
    {
        HandshakeOption.XOnXOff => Handshake.XOnXOff,
        HandshakeOption.RequestToSend => Handshake.RequestToSend,
        HandshakeOption.RequestToSendXOnXOff => Handshake.RequestToSendXOnXOff,
        _ => Handshake.None,
    };
}
