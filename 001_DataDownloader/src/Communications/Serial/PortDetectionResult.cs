using System.Collections.Generic;
using SeldaLin.Drivers;

namespace DataDownloader.Communications.Serial;

/// <summary>
/// The outcome of a scan for an instrument, distinguishing a port that could not be scanned from
/// one that simply was not the instrument.
/// </summary>
public sealed record PortDetectionResult
{
    /// <summary>
    /// The port that identified the instrument, or null when it could not be identified.
    /// </summary>
    public string? PortName { get; init; }

    /// <summary>The identity the instrument reported.</summary>
    public MeterId? Id { get; init; }

    /// <summary>A sentence to show the technician, set on failure as on success.</summary>
    public required string Message { get; init; }

    /// <summary>The ports that were actually scanned.</summary>
    public IReadOnlyList<string> Tried { get; init; } = [];

    /// <summary>Ports examined and passed over, named so a missed instrument can be explained.</summary>
    public IReadOnlyList<string> Skipped { get; init; } = [];

    /// <summary>True when <see cref="PortName"/> holds the instrument's port.</summary>
    public bool Found => PortName is not null;
}
