using System.Globalization;

namespace DataDownloader.Services;

/// <summary>A recording that could not be read; it prints as its memory location and name.</summary>
public sealed record RecordingFailure(int Slot, string Name, string Reason)
{
    public override string ToString() => Slot.ToString(CultureInfo.InvariantCulture) + " " + Name;
}

/// <summary>How a recordings download went: how many were read, which failed and which a stop left unread.</summary>
public sealed record RecordingOutcome(int Downloaded, IReadOnlyList<RecordingFailure> Failures, IReadOnlyList<int> NotReached, bool Stopped)
{
    /// <summary>The memory locations not decoded: those that failed and those not reached.</summary>
    public IReadOnlySet<int> Missing { get; } = Failures.Select(failure => failure.Slot).Concat(NotReached).ToHashSet();
}

/// <summary>Where a recordings download was written, and what to tell the person about it.</summary>
public sealed record RecordingDownloadResult(string OutputDirectory, string Summary, string Detail);
