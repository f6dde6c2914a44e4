using System.Text.Json.Serialization;

namespace DataDownloader.Models;

/// <summary>
/// Everything shown under "Port Settings" and "Port Details" in the settings window - one
/// instrument's worth.
/// </summary>
/// <remarks>
/// <see cref="CommandTerminator"/> and <see cref="ResponseTerminator"/> are framing only: the bytes
/// written after each command sent, and the ones that end a response.
/// </remarks>
public class SerialSettings
{
    /// <summary>
    /// Empty means no port chosen; CondensedDisplay then leaves out the port prefix.
    /// </summary>
    public string SerialPort { get; set; } = string.Empty;
    public int BaudRate { get; set; } = 9600;
    public int DataBits { get; set; } = 8;
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public ParityOption Parity { get; set; }
    /// <summary>
    /// A double so 1.5 stop bits can be held; shown as the number's text, so 1.5 displays "1.5".
    /// </summary>
    public double StopBits { get; set; } = 1;

    /// Written after each command sent to the instrument.
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public TerminatorOption CommandTerminator { get; set; } = TerminatorOption.CR;
    /// Where reading a response stops.
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public TerminatorOption ResponseTerminator { get; set; } = TerminatorOption.CRLF;
    /// <summary>
    /// Defaults to 2000, the same value System.IO.Ports uses as milliseconds when handed to its
    /// port timeouts.
    /// </summary>
    public int Timeout { get; set; } = 2000;
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public HandshakeOption Handshake { get; set; }
    public bool DtrEnable { get; set; }
    public bool RtsEnable { get; set; }

    /// The one-line form shown with the port name - <c>COM4: 115200, 8, N, 1</c>.
    [JsonIgnore]
    public string CondensedDisplay
    {
        get
        {
            // An unknown parity falls back to "N", so the display never throws on a new enum
            // member.
            var parity = Parity switch
            {
                ParityOption.None => "N",
                ParityOption.Even => "E",
                ParityOption.Odd => "O",
                ParityOption.Mark => "M",
                ParityOption.Space => "S",
                _ => "N"
            };

            // 115200 baud, 8 bits, no parity, 1 stop bit gives "115200, 8, N, 1".
            var settings = $"{BaudRate}, {DataBits}, {parity}, {StopBits}";
            return SerialPort.Length == 0 ? settings : $"{SerialPort}: {settings}";
        }
    }
}
