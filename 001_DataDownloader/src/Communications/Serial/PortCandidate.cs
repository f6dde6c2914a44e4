namespace DataDownloader.Communications.Serial;

/// <summary>
/// One port the wizard's detect step obtained from <see cref="ISerialPortEnumerator.List"/> and explained.
/// </summary>
/// <param name="Port">The port itself.</param>
/// <param name="Confidence">How strongly this PC believes it is where the instrument lives.</param>
/// <param name="Note">
/// A short, display-only explanation: what the port's friendly name says, or why an instrument cannot be looked for
/// on a Bluetooth port. Empty when the friendly name adds nothing; callers build display text from
/// <see cref="Port"/> and this, so the note must not itself contain the port name.
/// </param>
public sealed record PortCandidate(SerialPortInfo Port, PortConfidence Confidence, string Note)
{
    /// <summary>Whether detection opens this port — every band except Bluetooth and missing ports.</summary>
    public bool Probeable => Confidence is not (PortConfidence.Bluetooth or PortConfidence.Missing);

    /// <summary>The line a person is shown: the port, then its note.</summary>
    public string Display =>
        Note.Length == 0 ? Port.PortName : $"{Port.PortName} — {Note}";

    /// <summary><see langword="true"/> when there is something beyond the port name to say.</summary>
    public bool HasNote => Note.Length > 0;

    /// <summary>
    /// Lets list controls that bind the record directly show the same text as Display.
    /// </summary>
    public override string ToString() => Display;
}
