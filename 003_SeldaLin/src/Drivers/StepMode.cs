namespace SeldaLin.Drivers;

using SeldaLin.Engine;

/// How a dump step should be executed.
public abstract record StepMode
{
    /// <summary>
    /// The constructor is private protected, so the nested records are the only modes; nothing
    /// outside this assembly can add one.
    /// </summary>
    private protected StepMode() { }

    /// <summary>
    /// A stateless singleton; because records compare by value, Instance equals any other Once.
    /// </summary>
    public sealed record Once : StepMode { public static Once Instance { get; } = new(); }

    /// CWE or CXE: Command yields the n-th chunk CmdSpec for offset = n*Chunk, length = min(Chunk, Total - offset)
    public sealed record Chunked(int Total, int Chunk, Func<long, int, int, CmdSpec> Command) : StepMode;

    /// CLE LogData/Record/FaultData/CountData/CounterData: send once, then every Interval until Samples
    public sealed record Poll(TimeSpan Interval, int Samples) : StepMode;

    /// CTQ/CTM/MDQ while the unit is running: poll until it stopped, hard cap MaxSamples
    public sealed record PollUntilStopped(TimeSpan Interval, int MaxSamples) : StepMode;

    /// ACQ FW Ver4 History: the previous RawReply is handed back to Next to pick the next index, until Next returns null, Max is a safety cap
    public sealed record Adaptive(int Max, Func<RawReply, CmdSpec?> Next, int Expected = 0) : StepMode;
}
