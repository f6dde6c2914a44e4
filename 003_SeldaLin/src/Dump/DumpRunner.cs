using System.Runtime.ExceptionServices;
using SeldaLin.Decode;
using SeldaLin.Drivers;
using SeldaLin.Engine;
using SeldaLin.Output;
using SeldaLin.Transport;

namespace SeldaLin.Dump;

/// <summary>One step finished, for a progress display.</summary>
public sealed record DumpProgress(int StepIndex, string Label, string Detail, bool Failed);

/// <summary>
/// A step's measured share of work: <see cref="Expected"/> is the number of transactions
/// the step plans, and <see cref="Completed"/> counts the transactions that actually
/// resolved.
/// </summary>
public sealed record StepActivity(string Label, int Completed, int Expected)
{
    /// <summary>False for a step whose count is a set rather than a fraction.</summary>
    public bool IsMeasured => Expected > 0;

    /// <summary>
    /// A zero or negative Expected prints only the count, e.g. "Scan: 7" instead of "Scan: 7 of 0",
    /// avoiding a meaningless fraction.
    /// </summary>
    public override string ToString()
        => IsMeasured ? $"{Label}: {Completed} of {Expected}" : $"{Label}: {Completed}";
}

/// <summary>Everything that varies between dump invocations, gathered so callers do not pass a long positional list.</summary>
public sealed record DumpSettings
{
    /// <summary>
    /// Required members must be set in the initializer, so a settings object can never reach the
    /// runner without a destination, port or timestamp.
    /// </summary>
    public required string OutputFolder { get; init; }
    public required string PortDescription { get; init; }
    public required string Timestamp { get; init; }
    /// <summary>
    /// Placeholder used when the caller names no version, so output still records some value.
    /// </summary>
    public string ToolVersion { get; init; } = "0.0.0";

    /// <summary>Skip the structured steps and inventory only the records the instrument holds.</summary>
    public bool RawOnly { get; init; }

    /// <summary>
    /// Re-deal the session when a step stops answering with one speed switch.
    /// </summary>
    /// <remarks>
    /// On by default. Disable for an interactive session, where the operator can retry by hand.
    /// </remarks>
    public bool AllowBaudSwitch { get; init; } = true;

    /// <summary>Called with progress for each step.</summary>
    public Action<DumpProgress>? OnProgress { get; init; }

    /// <summary>
    /// Called as each transaction of a measured step resolves.
    /// </summary>
    public Action<StepActivity>? OnActivity { get; init; }
}

/// <summary>Outcome of one dump invocation.</summary>
public sealed record DumpResult(
    DumpStatus Status,
    string OutputDirectory,
    IReadOnlyList<StepSummary> Steps);

/// <summary>
/// Runs a driver's plan against an identified instrument and saves what arrives: raw replies,
/// decoded tables, the wire capture and the metadata, the last two even when the run fails.
/// </summary>
public static class DumpRunner
{
    /// <summary>Tries of one transaction before a transient fault fails it.</summary>
    private const int MaxTries = 3;

    /// <summary>
    /// Runs every step of <paramref name="driver"/>'s plan in order. The caller keeps and disposes
    /// <paramref name="transport"/>. Stop (<see cref="IClock.CancelRequested"/>) ends the run after
    /// keeping what has arrived, and a result is still returned.
    /// </summary>
    /// <exception cref="ProtoException">A required step failed; everything that arrived is saved first.</exception>
    public static DumpResult Run(IInstrumentDriver driver, MeterId meter, IByteTransport transport, IClock clock, DumpSettings settings)
    {
        ArgumentNullException.ThrowIfNull(driver);
        ArgumentNullException.ThrowIfNull(transport);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(settings);

        var writer = DumpOutputWriter.Create(settings.OutputFolder, meter, settings.Timestamp);
        // A capture handed in already holds the identify exchange. Neither it nor a new one is
        // disposed here, since that would close the caller's transport.
        var capture = transport as CaptureTransport ?? new CaptureTransport(transport);
        var session = new Session(driver, capture, clock, settings.OnActivity);
        var plan = driver.Plan(settings.RawOnly);
        var summaries = new List<StepSummary>();
        bool partial = false;
        try
        {
            for (int index = 0; index < plan.Count; index++)
            {
                if (clock.CancelRequested)
                {
                    partial = true;
                    break;
                }

                var step = plan[index];
                var outcome = session.Execute(step);
                string? note = null;
                if (outcome.Error is TransportTimeoutException && settings.AllowBaudSwitch && session.TrySwitchBaud())
                {
                    outcome = session.Execute(step);
                    note = $"Run again at {driver.BaudSwitch!.NewBaud} baud after the line stopped answering.";
                }

                summaries.Add(Save(driver, writer, index, step, outcome, note, settings.OnProgress));
                // A step that polls until stopped is meant to end by Stop; any other stop leaves
                // planned work undone, and so do the steps after it.
                partial |= outcome.Error is not null
                    || (outcome.Stopped && (step.Mode is not StepMode.PollUntilStopped || index < plan.Count - 1));
                if (outcome.Error is not null && step.Required)
                {
                    ExceptionDispatchInfo.Throw(outcome.Error);
                }

                if (outcome.Stopped)
                {
                    break;
                }
            }
        }
        finally
        {
            session.RestoreBaud();
            writer.WriteCapture(
                new CaptureHeader
                {
                    ToolVersion = settings.ToolVersion, Port = settings.PortDescription, Family = driver.Key, StartedAt = settings.Timestamp,
                },
                capture.Events);
            writer.WriteMetadata(new DumpMetadata
            {
                ToolVersion = settings.ToolVersion,
                Port = settings.PortDescription,
                Family = driver.Key,
                FamilyName = driver.DisplayName,
                Model = meter.Model,
                Firmware = meter.Firmware,
                Serial = meter.Serial,
                RawId = meter.Raw,
                DumpedAt = settings.Timestamp,
                Steps = summaries,
            });
        }

        var status = partial ? DumpStatus.PartialDump
            : summaries.All(summary => summary.DecodeOk) ? DumpStatus.Complete
            : DumpStatus.ParseIncomplete;
        return new DumpResult(status, writer.Directory, summaries);
    }

    /// <summary>Writes a finished step's raw replies and tables, and reports it.</summary>
    private static StepSummary Save(
        IInstrumentDriver driver, DumpOutputWriter writer, int index, DumpStep step, StepOutcome outcome, string? note, Action<DumpProgress>? onProgress)
    {
        writer.WriteRaw(index, step.Label, outcome.Replies);
        var notes = new List<string>();
        if (note is not null) notes.Add(note);
        if (outcome.Stopped) notes.Add("Stopped by the operator.");
        if (outcome.Empty && outcome.Replies.Count == 0) notes.Add("Nothing stored.");

        // A step that failed or was stopped before anything arrived has no table, not an empty
        // one. A reply that cannot be read is still kept in raw/; the table is left out.
        IReadOnlyList<DecodedSession> sessions = [];
        bool decoded = true;
        try
        {
            if (outcome.Replies.Count > 0 || !outcome.Failed)
            {
                sessions = driver.Decode(step, outcome.Replies);
            }
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            decoded = false;
            notes.Add("Could not decode the reply: " + error.Message);
        }

        writer.WriteSessions(sessions);
        var summary = new StepSummary
        {
            Label = step.Label,
            Command = step.Kind,
            Records = outcome.Replies.Sum(reply => reply.Records.Count),
            ChecksumVerified = outcome.Replies.Count > 0 && outcome.Replies.All(reply => reply.ChecksumVerified),
            DecodeOk = decoded,
            Error = outcome.Error?.Message,
            Note = notes.Count > 0 ? string.Join(" ", notes) : null,
        };
        onProgress?.Invoke(new DumpProgress(index, step.Label, summary.Error ?? summary.Note ?? $"{summary.Records} record(s)", outcome.Error is not null));
        return summary;
    }

    /// <summary>What a step brought back, and how it ended.</summary>
    private sealed record StepOutcome(List<RawReply> Replies, bool Stopped = false, bool Empty = false, ProtoException? Error = null)
    {
        public bool Failed => Error is not null || Stopped;
    }

    /// <summary>One run's link to the instrument, and the speed switch it may make.</summary>
    private sealed class Session(IInstrumentDriver driver, CaptureTransport capture, IClock clock, Action<StepActivity>? onActivity)
    {
        private bool _switchTried;
        private bool _switched;

        /// <summary>
        /// Runs the step's transactions as its mode says. An empty memory ends the step as
        /// success; Stop ends it with what has arrived; a failure ends it with the error.
        /// </summary>
        public StepOutcome Execute(DumpStep step)
        {
            var replies = new List<RawReply>();
            int expected = step.Mode switch
            {
                StepMode.Chunked chunked => (chunked.Total + chunked.Chunk - 1) / chunked.Chunk,
                StepMode.Poll poll => poll.Samples,
                StepMode.Adaptive adaptive => adaptive.Expected,
                _ => 0,
            };
            var interval = step.Mode switch
            {
                StepMode.Poll poll => poll.Interval,
                StepMode.PollUntilStopped poll => poll.Interval,
                _ => TimeSpan.Zero,
            };
            var spec = step.Mode is StepMode.Chunked first ? Chunk(step, first, 0) : step.Spec;
            try
            {
                while (spec is not null)
                {
                    if (clock.CancelRequested)
                    {
                        return new StepOutcome(replies, Stopped: true);
                    }

                    var reply = Transact(step, spec);
                    if (reply is null)
                    {
                        return new StepOutcome(replies, Empty: true);
                    }

                    replies.Add(reply);
                    if (step.Mode is not StepMode.Once)
                    {
                        onActivity?.Invoke(new StepActivity(step.Label, replies.Count, expected));
                    }

                    spec = Next(step, replies.Count, reply);
                    if (spec is not null && interval > TimeSpan.Zero)
                    {
                        clock.Sleep(interval);
                    }
                }

                return new StepOutcome(replies);
            }
            catch (OperationCanceledException)
            {
                return new StepOutcome(replies, Stopped: true);
            }
            catch (ProtoException error)
            {
                return new StepOutcome(replies, Error: error);
            }
        }

        /// <summary>
        /// Once per run: the setup steps, the new speed, then the verify step at it. False when the
        /// switch is not there to make or did not take.
        /// </summary>
        public bool TrySwitchBaud()
        {
            if (_switchTried || driver.BaudSwitch is not { } change)
            {
                return false;
            }

            _switchTried = true;
            if (change.Setup.Any(step => Execute(step).Failed))
            {
                return false;
            }

            capture.SetBaud(change.NewBaud);
            _switched = true;
            if (!Execute(change.Verify).Failed)
            {
                return true;
            }

            RestoreBaud();
            return false;
        }

        /// <summary>After a switch: the restore steps, then the original speed, whatever they say.</summary>
        public void RestoreBaud()
        {
            if (!_switched)
            {
                return;
            }

            _switched = false;
            var change = driver.BaudSwitch!;
            foreach (var step in change.Restore)
            {
                Execute(step);
            }

            capture.SetBaud(change.OriginalBaud);
        }

        /// <summary>One transaction, tried again on a transient fault; null when the memory is empty.</summary>
        private RawReply? Transact(DumpStep step, CmdSpec spec)
        {
            for (int attempt = 1; ; attempt++)
            {
                capture.NextNote = $"{step.Kind} ({step.Label})";
                try
                {
                    return CommandEngine.Execute(capture, clock, spec, driver.Ident.Pacing.InterCommand);
                }
                catch (ProtoException error) when (error.IsEmptyMemory)
                {
                    return null;
                }
                catch (ProtoException error) when (attempt < MaxTries && IsTransient(error))
                {
                }
            }
        }

        /// <summary>A timeout or a garbled reply; not a lost port nor anything the meter says.</summary>
        private static bool IsTransient(ProtoException error) =>
            error is TransportTimeoutException
            || error.Kind is ProtoErrorKind.AckMismatch or ProtoErrorKind.AckNotFound or ProtoErrorKind.PrefixMismatch
                or ProtoErrorKind.BadAutocount or ProtoErrorKind.ChecksumMismatch or ProtoErrorKind.Malformed;

        /// <summary>The command after <paramref name="done"/> transactions, or null when the step is done.</summary>
        private static CmdSpec? Next(DumpStep step, int done, RawReply last) => step.Mode switch
        {
            StepMode.Chunked chunked => Chunk(step, chunked, done),
            StepMode.Poll poll => done < poll.Samples ? step.Spec : null,
            StepMode.PollUntilStopped poll => done < poll.MaxSamples ? step.Spec : null,
            StepMode.Adaptive adaptive => done < adaptive.Max ? adaptive.Next(last) : null,
            _ => null,
        };

        private static CmdSpec? Chunk(DumpStep step, StepMode.Chunked mode, int index)
        {
            int offset = index * mode.Chunk;
            return offset < mode.Total ? mode.Command(step.Context, offset, Math.Min(mode.Chunk, mode.Total - offset)) : null;
        }
    }
}
