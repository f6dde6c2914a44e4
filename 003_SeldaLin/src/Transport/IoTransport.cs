using SeldaLin;

namespace SeldaLin.Transport;

/// <summary>A byte link to an instrument: serial port, USB HID, Bluetooth LE or a network socket.</summary>
public interface IByteTransport : IDisposable
{
    /// <summary>Sends the bytes. An I/O failure throws <see cref="TransportException"/>.</summary>
    void Write(ReadOnlySpan<byte> bytes);

    /// <summary>
    /// Fills the whole buffer, or throws <see cref="TransportTimeoutException"/> with the first
    /// <see cref="TransportTimeoutException.Got"/> bytes already in it.
    /// </summary>
    void ReadExact(Span<byte> buffer);

    /// <summary>Discards any input not yet read.</summary>
    void ClearInput();

    /// <summary>Changes the line speed; a link without one ignores it.</summary>
    void SetBaud(int baud);

    /// <summary>A human label for the link, such as "COM3 9600 8N1".</summary>
    string Describe();
}

/// <summary>Time, for the protocol layer, and the one thing that can stop it.</summary>
/// <remarks>
/// Waits go through the clock, so that a recorded session need not sit out
/// the instrument's delays.
///
/// Cancellation is kept apart from the delays. A delay is something the
/// instrument needs; a cancel is the operator pulling out.
/// Implementations throw <c>OperationCanceledException</c>.
/// </remarks>
public interface IClock
{
    /// <summary>Waits this long, or until the operator cancels.</summary>
    void Sleep(TimeSpan duration);

    /// <summary>Throws if the operator has cancelled.</summary>
    void ThrowIfCancelled();

    bool CancelRequested { get; }

    /// <summary>Wall time since this clock started; <see cref="TimeSpan.Zero"/> if it has no notion of it.</summary>
    TimeSpan Elapsed => TimeSpan.Zero;
}

/// <summary>
/// The real clock: plain, blocking waits, with cancellation in the form of a
/// <see cref="CancellationToken"/> that ends the wait early and throws.
/// </summary>
public sealed class RealClock(CancellationToken cancellationToken = default) : IClock
{
    private readonly CancellationToken _cancellationToken = cancellationToken;
    private readonly System.Diagnostics.Stopwatch _elapsed = System.Diagnostics.Stopwatch.StartNew();

    public void Sleep(TimeSpan duration)
    {
        // A zero or negative duration still honours a pending cancel, so a loop of zero waits can
        // be stopped.
        if (duration <= TimeSpan.Zero)
        {
            ThrowIfCancelled();
            return;
        }
        // WaitOne returns true only when the token's handle is signalled, that is on cancel; a
        // plain timeout returns false and the wait simply ends.
        if (_cancellationToken.WaitHandle.WaitOne(duration))
            _cancellationToken.ThrowIfCancellationRequested();
    }

    public void ThrowIfCancelled() => _cancellationToken.ThrowIfCancellationRequested();
    /// <summary>
    /// Reads the flag without throwing, for callers that want to wind down on their own terms.
    /// </summary>
    public bool CancelRequested => _cancellationToken.IsCancellationRequested;

    /// <summary>
    /// Counts from construction of this clock, not from the first Sleep.
    /// </summary>
    public TimeSpan Elapsed => _elapsed.Elapsed;
}
