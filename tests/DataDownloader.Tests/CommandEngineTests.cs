/*
 * Checks CommandEngine.Execute once for each reply form: a prefixed, counted binary dump with its
 * checksum and failures, packet link, console, checksum frame, HTTP, HID packet and two listen
 * modes. Each test builds a CmdSpec with Spec or Dump, scripts the device's side in a
 * ScriptedTransport, and runs it through Run, where a StepClock moves time only when something
 * sleeps. ScriptedTransport hands over one queued reply per write and times out a read that runs
 * past its bytes, which is how a short reply fails. The listen tests Feed their bytes before the
 * run instead of queuing replies.
 */
using System.Text;
using SeldaLin;
using SeldaLin.Engine;
using SeldaLin.Framing;
using SeldaLin.Transport;

namespace DataDownloader.Tests;

/// <summary>Each reply form CommandEngine.Execute dispatches, against a transport scripted here.</summary>
public sealed class CommandEngineTests
{
    /// <summary>
    /// Latin-1 maps each char to one byte of the same value, so a test string such as "0\rPR02" is
    /// exactly the wire bytes.
    /// </summary>
    private static byte[] B(string text) => Encoding.Latin1.GetBytes(text);

    /// <summary>
    /// Turns each record back into text with the same mapping, so records compare as strings.
    /// </summary>
    private static string[] Records(RawReply reply) => reply.Records.Select(Encoding.Latin1.GetString).ToArray();

    private static RawReply Run(CmdSpec spec, ScriptedTransport transport)
        => CommandEngine.Execute(transport, new StepClock(), spec, TimeSpan.Zero);

    /// <summary>
    /// A spec holding only a name, the command bytes (a carriage-return-ended "Q" unless given) and
    /// the payload form; Dump and the single tests add fields with with-expressions.
    /// </summary>
    private static CmdSpec Spec(PayloadKind payload, string command = "Q\r") => new()
    {
        Name = "test", Command = new CommandBytes(command), Payload = payload,
    };

    /// <summary>Ack "0\r" (exception "1\r"), prefix "PR", two hex digits of count, 3-byte records.</summary>
    private static CmdSpec Dump(ChecksumKind kind, int size, ByteOrder order = ByteOrder.NoReverse)
        => Spec(new PayloadKind.Binary(3)) with
        {
            Ack = new AckSpec.Chars(B("01"), B("\r"), B("0\r"), B("1\r")),
            CommandPrefix = B("PR"),
            Autocount = new Autocount.HexNibble(2),
            Checksum = new ChecksumSpec.Some(kind, size, 0, false),
            ByteOrder = order,
        };

    /// <summary>"abcdef" sums to 0x0255.</summary>
    private static byte[] DumpReply(params byte[] checksum) => [.. B("0\rPR02abcdef"), .. checksum];

    /// <summary>
    /// Trace: ack "0\r", prefix "PR", count "02" read as hex gives two 3-byte records "abc" and
    /// "def", then 0x55, 0x02, the 0x0255 sum low byte first under NoReverse. Wire starts after the
    /// two ack bytes. The clock starts at 100 s, so an Elapsed of exactly 30 ms shows the span is
    /// counted from this exchange's start.
    /// </summary>
    [Fact]
    public void Default_path_reads_ack_prefix_count_records_and_checksum_and_times_this_exchange_alone()
    {
        var clock = new StepClock();
        RawReply reply = CommandEngine.Execute(
            new ScriptedTransport(DumpReply(0x55, 0x02)), clock, Dump(ChecksumKind.AdditiveBinary, 2), TimeSpan.FromMilliseconds(30));

        Assert.Equal(["abc", "def"], Records(reply));
        Assert.True(reply.ChecksumVerified);
        Assert.Equal(DumpReply(0x55, 0x02)[2..], reply.Wire);
        Assert.Equal(TimeSpan.FromMilliseconds(30), reply.Elapsed);
    }

    /// <summary>
    /// With four hex digits the 0x0255 sum is read as two hex bytes in the command's order: "5502"
    /// under NoReverse, "0255" under Reverse.
    /// </summary>
    [Theory]
    [InlineData(ByteOrder.NoReverse, "5502")]
    [InlineData(ByteOrder.Reverse, "0255")]
    public void Hex_checksum_is_read_in_the_commands_byte_order(ByteOrder order, string checksum)
    {
        RawReply reply = Run(Dump(ChecksumKind.AdditiveHexNibble, 4, order), new ScriptedTransport(DumpReply(B(checksum))));

        Assert.True(reply.ChecksumVerified);
    }

    [Fact]
    public void Default_path_failures_carry_their_kind()
    {
        // Runs the two-byte additive dump against one reply and returns the kind of the
        // ProtoException it has to throw.
        ProtoErrorKind KindOf(byte[] reply)
            => Assert.ThrowsAny<ProtoException>(() => Run(Dump(ChecksumKind.AdditiveBinary, 2), new ScriptedTransport(reply))).Kind;

        // "1\r" is the exception ack, "PR00" announces zero records, and 0x56, 0x02 reads as
        // 0x0256, one above the true sum.
        Assert.Equal(ProtoErrorKind.ExceptionAck, KindOf(B("1\r")));
        Assert.Equal(ProtoErrorKind.NoData, KindOf(B("0\rPR00")));
        Assert.Equal(ProtoErrorKind.ChecksumMismatch, KindOf(DumpReply(0x56, 0x02)));
        // After "abc" the script has no bytes left, so ReadExact throws TransportTimeoutException;
        // ThrowsAny catching it as a ProtoException shows it derives from that type.
        Assert.IsType<TransportTimeoutException>(
            Assert.ThrowsAny<ProtoException>(() => Run(Dump(ChecksumKind.AdditiveBinary, 2), new ScriptedTransport(B("0\rPR02abc")))));
    }

    [Theory]
    [InlineData(PacketDialect.Wizard)]
    [InlineData(PacketDialect.Wizard725)]
    public void Packet_link_returns_the_records_after_the_ack(PacketDialect dialect)
    {
        byte[] Info(string text) => PacketLink.Encode(PacketLink.ControlInfo, 0, B(text));
        // Wizard sends the ack "0" and the record in separate info packets, Wizard725 sends them
        // together; either way only REC1 comes back.
        string[] packets = dialect == PacketDialect.Wizard ? ["0", "REC1"] : ["0\rREC1"];
        // Each write releases the next reply: connect, the request, then an ack per info packet.
        var replies = new List<byte[]>
        {
            PacketLink.Encode(PacketLink.ControlNsa, 0, []),
            PacketLink.Encode(PacketLink.ControlAck, 0, []).Concat(Info(packets[0])).ToArray(),
        };
        replies.AddRange(packets.Skip(1).Select(Info));
        // The last info packet carries only 0x04, ASCII end-of-transmission, which ends the
        // transfer.
        replies.Add(Info("\u0004"));

        RawReply reply = Run(Spec(new PayloadKind.Packet(true, dialect)), new ScriptedTransport([.. replies]));

        Assert.Equal(["REC1"], Records(reply));
    }

    [Fact]
    public void Console_returns_the_lines_before_the_prompt_without_the_echo()
    {
        // The device echoes the command, answers one line and shows the ">" prompt; only the
        // answer line is returned.
        RawReply reply = Run(Spec(PayloadKind.Console.Instance, "ID\r"), new ScriptedTransport(B("ID\r\nSELMETRA 87,1.0\r\n>")));

        Assert.Equal(["SELMETRA 87,1.0"], Records(reply));
    }

    [Fact]
    public void Checksum_frame_returns_the_frame_whose_sum_matches()
    {
        // A frame is the text, one checksum byte computed over that text, and a carriage return;
        // the whole frame, checksum and CR included, is the single record.
        byte[] frame = [.. B("12.5"), ChecksumFrameLink.Checksum(B("12.5")), 0x0d];

        RawReply reply = Run(Spec(new PayloadKind.ChecksumFrame(0)), new ScriptedTransport(frame));

        Assert.Equal([frame], reply.Records);
    }

    [Fact]
    public void Http_returns_the_body()
    {
        // The status line and headers are dropped; Content-Length 4 bounds the body that is
        // returned.
        RawReply reply = Run(
            Spec(PayloadKind.Http.Instance, "GET /id HTTP/1.0\r\n\r\n"),
            new ScriptedTransport(B("HTTP/1.0 200 OK\r\nContent-Length: 4\r\n\r\nF125")));

        Assert.Equal(["F125"], Records(reply));
    }

    [Fact]
    public void Hid_packet_returns_the_answer_and_refuses_an_exception_pass_byte()
    {
        // One command frame (0x81) is answered by 0x82 carrying the length plus three and four
        // bytes, then 0x03 with the rest.
        byte[] Answer(char pass) => [0, 0x82, (byte)pass, 13, 0, .. B("HELL"), 0, 0x03, .. B("OWORLD"), 0];
        CmdSpec spec = Spec(PayloadKind.HidPacket.Instance, "\u0001\u0000\u0000");

        // The pass byte follows 0x82: with '0' the two pieces join into one record, with '1' the
        // answer is refused as an exception ack.
        Assert.Equal(["HELLOWORLD"], Records(Run(spec, new ScriptedTransport(Answer('0')))));
        Assert.Equal(ProtoErrorKind.ExceptionAck,
            Assert.Throws<ProtoException>(() => Run(spec, new ScriptedTransport(Answer('1')))).Kind);
    }

    [Fact]
    public void Hvt_listen_returns_each_result_with_its_checksum_checked()
    {
        // Six newline-ended lines form one result, and the whole text, newlines included, is the
        // single record.
        string result = "a\nb\nc\nd\ne\nf\n";
        var transport = new ScriptedTransport();
        // Fed before the run: a "#1" header line, the result, its XorCrc as two uppercase hex
        // digits, then a blank line.
        transport.Feed(B($"#1\n{result}{HvtListener.XorCrc(B(result)):X2}\n\n"));

        RawReply reply = Run(Spec(new PayloadKind.HvtListen(2)), transport);

        Assert.Equal([result], Records(reply));
        Assert.True(reply.ChecksumVerified);
    }

    [Fact]
    public void Line_listen_returns_the_lines_without_blanks_or_over_long_ones()
    {
        var transport = new ScriptedTransport();
        transport.Feed(B("$GPGGA,1\r\n\r\n$GPGSV,1,1,12,a,b\n$GPRMC,2\n"));

        // MaxPayload 10 drops "$GPGSV,1,1,12,a,b" at 17 characters, and the empty line is dropped
        // too; the 8-character lines are kept without their CR LF or LF.
        RawReply reply = Run(Spec(new PayloadKind.LineListen(2, 2)) with { MaxPayload = 10 }, transport);

        Assert.Equal(["$GPGGA,1", "$GPRMC,2"], Records(reply));
    }

    [Fact]
    public void A_silent_listen_ends_as_no_transfer()
    {
        // With nothing fed and no replies queued the first read times out; the HVT listen reports
        // that as ListenTimeout, the line listen as NoData.
        Assert.Equal(ProtoErrorKind.ListenTimeout,
            Assert.Throws<ProtoException>(() => Run(Spec(new PayloadKind.HvtListen(2)), new ScriptedTransport())).Kind);
        Assert.Equal(ProtoErrorKind.NoData,
            Assert.Throws<ProtoException>(() => Run(Spec(new PayloadKind.LineListen(2, 5)), new ScriptedTransport())).Kind);
    }
}

/// <summary>
/// A clock whose sleeps only move its time on; it starts well past zero. A test sets
/// CancelRequested to press Stop, after which sleeps throw as the real clock's do.
/// </summary>
internal sealed class StepClock : IClock
{
    /// <summary>
    /// Starting at 100 s rather than zero makes the clock's own reading differ from any elapsed
    /// span, so a test can tell them apart.
    /// </summary>
    public TimeSpan Elapsed { get; private set; } = TimeSpan.FromSeconds(100);

    public void Sleep(TimeSpan duration)
    {
        // Cancellation is checked before time moves, so a sleep after Stop throws and leaves
        // Elapsed where it was.
        ThrowIfCancelled();
        Elapsed += duration;
    }

    public void ThrowIfCancelled()
    {
        if (CancelRequested) throw new OperationCanceledException();
    }

    public bool CancelRequested { get; set; }
}

/// <summary>
/// A transport scripted inside a test: each write releases the next reply, and a read past what
/// has arrived times out with the bytes it got.
/// </summary>
internal sealed class ScriptedTransport(params byte[][] replies) : IByteTransport
{
    /// <summary>
    /// Replies still waiting for a write; each write takes at most one.
    /// </summary>
    private readonly Queue<byte[]> _replies = new(replies);
    private readonly Queue<byte> _input = new();

    /// <summary>
    /// Makes bytes readable at once without a write, for a device that transmits unasked.
    /// </summary>
    public void Feed(byte[] bytes)
    {
        foreach (byte b in bytes) _input.Enqueue(b);
    }

    public void Write(ReadOnlySpan<byte> bytes)
    {
        // The written bytes are not inspected; once the replies run out, a write releases nothing.
        if (_replies.TryDequeue(out byte[]? reply)) Feed(reply);
    }

    public void ReadExact(Span<byte> buffer)
    {
        for (int i = 0; i < buffer.Length; i++)
        {
            // Bytes dequeued before the shortfall stay consumed; the exception carries how many
            // arrived and how many were wanted.
            if (!_input.TryDequeue(out buffer[i])) throw new TransportTimeoutException(i, buffer.Length);
        }
    }

    /// <summary>
    /// Drops fed and released bytes not yet read; replies still queued are untouched.
    /// </summary>
    public void ClearInput() => _input.Clear();

    public void SetBaud(int baud) { }

    public string Describe() => "scripted";

    public void Dispose() { }
}
