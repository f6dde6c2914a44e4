using System.Text;
using SeldaLin.Decode;
using SeldaLin.Engine;

namespace SeldaLin.Drivers.HvtTester;

/// <summary>
/// A high-voltage tester on a serial line that cannot be asked anything: it transmits its stored
/// results when its send key is pressed, and the download listens for them (<c>HvtListener</c>). Its
/// wire protocol, whole: a <c>#</c>, a line with the number of results in hex, then per result six
/// lines (the test number, the date, the time, the test voltage, the reading and the verdict), a
/// line with the XOR of those six lines' bytes in hex, and an empty line. Every line ends in LF,
/// and it sends at 9600 baud.
/// </summary>
public sealed class HvtTesterDriver : IInstrumentDriver
{
    /// <summary>Silent reads, one read timeout each, while the operator goes to press send.</summary>
    private const int ListenTries = 120;

    private static readonly string[] ResultColumns = ["number", "date", "time", "voltage", "reading", "verdict"];

    public string Key => "hvt-tester";

    public string DisplayName => "Selmetra high-voltage tester";

    public InstrumentIdent Ident { get; } = new()
    {
        Models = ["HVT"],
        Line = LineSettings.N81At9600,
        Pacing = Pacing.Default9600,
    };

    public BaudSwitch? BaudSwitch => null;

    /// <summary>One listen, whatever is asked: the results are all the instrument sends.</summary>
    public IReadOnlyList<DumpStep> Plan(bool rawOnly) =>
    [
        new DumpStep
        {
            Label = "Results",
            Kind = "HVT",
            Spec = new CmdSpec { Name = "listen", Command = CommandBytes.Empty, Payload = new PayloadKind.HvtListen(ListenTries) },
            Required = true,
        },
    ];

    /// <summary>Never asked: a passive instrument has no identify command.</summary>
    public MeterId? ParseIdentity(RawReply reply) => null;

    public IReadOnlyList<DecodedSession> Decode(DumpStep step, IReadOnlyList<RawReply> replies) =>
    [
        new DecodedSession
        {
            Kind = "results",
            Columns = ResultColumns,
            Rows = replies.SelectMany(reply => reply.Records).Select(Result).ToArray(),
        },
    ];

    /// <summary>A result's six lines, each with its LF (and any CR) cut off.</summary>
    private static DecodedCell[] Result(byte[] record) =>
        Encoding.ASCII.GetString(record).Split('\n')[..ResultColumns.Length].Select(line => new DecodedCell(line.TrimEnd('\r'))).ToArray();
}
