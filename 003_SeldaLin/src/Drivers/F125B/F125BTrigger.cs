using System.Text.Json;
using SeldaLin.Engine;
using SeldaLin.Transport;

namespace SeldaLin.Drivers.F125B;

/// <summary>What the instrument said when told to take a snapshot.</summary>
/// <param name="Accepted">It made what it shows its snapshot.</param>
/// <param name="Timestamp">When the snapshot was frozen, on the instrument's clock; null when it gave none.</param>
/// <param name="InstrumentClock">
/// The instrument's clock when it answered, which <see cref="F125BDriver.SnapshotTaken"/> places
/// <paramref name="Timestamp"/> against.
/// </param>
public sealed record TriggerResult(bool Accepted, DateTime? Timestamp, DateTime InstrumentClock);

/// <summary>
/// Tells the instrument to make what it shows now its latest snapshot, replacing the one it holds
/// (<see cref="F125BDriver"/>'s <c>POST /api/snapshot/trigger</c>).
/// </summary>
public static class F125BTrigger
{
    /// <exception cref="ProtoException">The instrument could not be reached, refused the request, or its reply could not be read.</exception>
    /// <exception cref="OperationCanceledException"><paramref name="clock"/> was cancelled.</exception>
    public static TriggerResult Take(IByteTransport transport, IClock clock, Pacing pacing)
    {
        var json = F125BDriver.Json(CommandEngine.Execute(transport, clock, F125BDriver.Post("/api/snapshot/trigger"), pacing.InterCommand));
        try
        {
            return new TriggerResult(
                F125BDriver.Field(json, "accepted").GetBoolean(),
                json.TryGetProperty("timestamp", out var stamp) ? stamp.GetDateTime() : null,
                F125BDriver.Field(json, "clock").GetDateTime());
        }
        catch (Exception error) when (error is InvalidOperationException or FormatException)
        {
            throw ProtoException.Malformed("the trigger's answer cannot be read: " + error.Message);
        }
    }
}
