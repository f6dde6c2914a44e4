using DataDownloader.Models;
using SeldaLin;
using SeldaLin.Drivers;
using SeldaLin.Dump;
using SeldaLin.Engine;
using SeldaLin.Transport;

namespace DataDownloader.Communications.Serial;

/// <summary>
/// Finds which COM port has the <b>selected</b> instrument on it, by speaking to each probeable port until one
/// identifies as that instrument.
/// </summary>
/// <remarks>
/// It asks the <i>chosen</i> driver — <see cref="InstrumentIdentifier.TryIdentify"/> sends that driver's own identify
/// command, and a port only counts when the model it reports matches that driver. Ports are asked in the order they
/// are handed in, which <see cref="PortRanker.Rank"/> sorts by <see cref="PortConfidence"/>.
/// </remarks>
public sealed class InstrumentPortDetector
{
    private readonly Func<SerialSettings, Pacing, IByteTransport> _open;
    private readonly Func<CancellationToken, IClock> _clock;

    /// <summary>
    /// A detector that opens each port with <see cref="SerialByteTransport"/>, paces it for the driver, and works to
    /// the real clock.
    /// </summary>
    public InstrumentPortDetector()
        : this((settings, pacing) => new SerialByteTransport(settings, pacing)) { }

    /// <summary>A detector that opens ports with <paramref name="open"/> — which is how the tests drive it.</summary>
    /// <param name="clock">
    /// Supplies the time a port is allowed to spend answering. <see langword="null"/> — the default — is the real clock.
    /// </param>
    public InstrumentPortDetector(
        Func<SerialSettings, Pacing, IByteTransport> open,
        Func<CancellationToken, IClock>? clock = null)
    {
        _open = open ?? throw new ArgumentNullException(nameof(open));
        _clock = clock ?? (token => new RealClock(token));
    }

    /// <summary>
    /// Finds the port, walking <paramref name="candidates"/> in order and stopping at the first one that answers.
    /// </summary>
    /// <param name="driver">The driver the user has selected — the one that does the asking, and whose model a port must answer as.</param>
    /// <param name="template">A complete serial setup for the instrument; only the port name differs between attempts.</param>
    /// <param name="candidates">
    /// What is plugged in, in the best order to try it — <see cref="PortRanker.Rank"/> produces this. Every port that
    /// was asked without answering is reported back with the reason, and every port that was passed over is reported
    /// with its note, so the view can explain a failure.
    /// </param>
    /// <param name="progress">Called before each port is tried, for the page's status line.</param>
    public PortDetectionResult Detect(
        IInstrumentDriver driver,
        SerialSettings template,
        IReadOnlyList<PortCandidate> candidates,
        Action<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(driver);
        ArgumentNullException.ThrowIfNull(template);
        ArgumentNullException.ThrowIfNull(candidates);

        // HID and passive instruments are turned away before any port is opened, and neither
        // result carries Tried or Skipped lists.
        if (Decline(driver) is PortDetectionResult declined)
        {
            return declined;
        }

        var tried = new List<string>();
        // Bluetooth and missing ports are never opened, but they are named again in the
        // nothing-found message so the user knows why they went unsearched.
        var bluetooth = Names(candidates, PortConfidence.Bluetooth);
        var absent = Names(candidates, PortConfidence.Missing);

        // Skipped ports are reported whichever port wins: the view lists them.
        var skipped = candidates
            .Where(c => !c.Probeable)
            .Select(c => $"{c.Port.PortName} — {c.Note}")
            .ToList();

        // The first probeable port that gives any identity ends the loop, whether or not it
        // matches. Later ports are not asked, so ranking decides which answer is heard.
        foreach (var candidate in candidates.Where(c => c.Probeable))
        {
            // Cancellation is checked only between ports; a port already being asked finishes
            // through its own clock, which is built from the same token.
            cancellationToken.ThrowIfCancellationRequested();
            var portName = candidate.Port.PortName;
            progress?.Invoke($"Checking {portName}...");

            var (id, reason) = Ask(driver, On(template, portName), cancellationToken);
            // A reply only counts when its model matches the selected driver's ident. Any other
            // parsed identity is reported as a mismatch rather than passed over.
            if (id is not null && InstrumentIdentifier.ModelMatches(driver.Ident, id))
            {
                return new PortDetectionResult
                {
                    PortName = portName,
                    Id = id,
                    Message = $"Found {id.Model} on {portName}" + (id.Serial.Length > 0 ? $" (serial {id.Serial})." : "."),
                    Tried = tried,
                    Skipped = skipped,
                };
            }

            // A port that identifies as a different model stops the search with advice. The user
            // has most likely chosen the wrong instrument, and asking further ports would hide
            // that.
            if (id is not null)
            {
                return new PortDetectionResult
                {
                    Message =
                        $"{portName} answered, but it identified itself as \"{id.Model}\", not a {driver.DisplayName}. " +
                        "Check which instrument is selected in the list on the left.",
                    Tried = tried,
                    Skipped = skipped,
                };
            }

            // Only silent or unreadable ports reach here. The label form "COM3 — no reply" is what
            // FirstWord later splits on the dash.
            tried.Add(portName + " — " + reason);
        }

        // An empty Tried list means no probeable port existed, and NothingFound words its message
        // around that.
        return new PortDetectionResult { Message = NothingFound(driver, tried, bluetooth, absent), Tried = tried, Skipped = skipped };
    }

    private static string[] Names(IReadOnlyList<PortCandidate> candidates, PortConfidence confidence) =>
        candidates.Where(c => c.Confidence == confidence).Select(c => c.Port.PortName).ToArray();

    /// <summary>
    /// Sends the driver's identify command over <paramref name="settings"/> and reports what came back — or why not.
    /// The reason is kept, because a port that stayed silent and one that answered in another form are two different
    /// findings.
    /// </summary>
    private (MeterId? Id, string Reason) Ask(
        IInstrumentDriver driver, SerialSettings settings, CancellationToken cancellationToken)
    {
        IByteTransport? transport = null;
        try
        {
            // The transport is opened with the driver's own pacing, so each instrument is asked at
            // the rate it can take.
            transport = _open(settings, driver.Ident.Pacing);

            var clock = _clock(cancellationToken);
            var id = InstrumentIdentifier.TryIdentify(driver, transport, clock);
            // A null id without an exception means bytes came back but did not identify as this
            // driver, which is not the same finding as silence.
            return (id, id is null ? "replied, but not as this instrument" : "identified");
        }
        catch (TransportTimeoutException)
        {
            // The timeout is caught before TransportException, so silence reads "no reply". This
            // assumes the timeout type derives from TransportException; if it does, moving this
            // catch below would make it unreachable.
            return (null, "no reply");
        }
        catch (TransportException ex)
        {
            // For an open failure this drops the "Could not open COM3: " prefix, so the tried
            // label does not repeat the port name.
            return (null, Shorten(ex.Message));
        }
        catch (ProtoException)
        {
            // The port answered, but the bytes are not in the shape this driver expects.
            return (null, "replied, but not in a form this instrument uses");
        }
        finally
        {
            // The port is released after every attempt, even a successful one, so the download can
            // reopen it later.
            transport?.Dispose();
        }
    }

    /// <summary>
    /// The reason detection never starts, or <see langword="null"/> if it can.
    /// </summary>
    private static PortDetectionResult? Decline(IInstrumentDriver driver)
    {
        if (driver.Ident.Transport == InstrumentTransportKind.UsbHid)
        {
            return new PortDetectionResult
            {
                Message =
                    $"The {driver.DisplayName} connects over USB HID rather than a serial port, so there is no COM port " +
                    $"to find. The port settings on this page are not used for it.",
            };
        }

        if (driver.Ident.IsPassive)
        {
            return new PortDetectionResult
            {
                Message =
                    $"The {driver.DisplayName} only transmits when you press its send key, so it cannot be asked to " +
                    $"identify itself. Choose the port its cable is on, then start the download and press send on the " +
                    $"instrument.",
            };
        }

        return null;
    }

    /// <summary>
    /// The message for a pass that found nothing. It names what was asked, what had to be passed over, and what to do
    /// about it.
    /// </summary>
    private static string NothingFound(IInstrumentDriver driver, IReadOnlyList<string> tried, IReadOnlyList<string> bluetooth, IReadOnlyList<string> absent)
    {
        // When ports were asked, only their names are listed here; the reasons stay in Tried for
        // the view to show.
        if (tried.Count > 0)
        {
            var asked = $"No {driver.DisplayName} answered on {JoinAnd(tried.Select(FirstWord))}.";
            return asked + " " + Unsearched(bluetooth, absent) + "Check that the cable is connected and the instrument is switched on.";
        }

        // No Bluetooth or missing ports were passed over, so the scan itself returned nothing.
        if (bluetooth.Count == 0 && absent.Count == 0)
        {
            return "No serial ports were found on this computer. " +
                   "Check that the instrument's cable is plugged in, and that its USB driver is installed.";
        }

        return "There was nothing to search. " + Unsearched(bluetooth, absent) + "Plug the instrument's cable in and search again.";
    }

    private static string Unsearched(IReadOnlyList<string> bluetooth, IReadOnlyList<string> absent)
    {
        var parts = new List<string>(2);

        if (bluetooth.Count > 0)
        {
            parts.Add(bluetooth.Count == 1
                ? $"{bluetooth[0]} was skipped because it is a Bluetooth link"
                : $"{JoinAnd(bluetooth)} were skipped because they are Bluetooth links");
        }

        if (absent.Count > 0)
        {
            parts.Add(absent.Count == 1
                ? $"{absent[0]} is not present on this computer"
                : $"{JoinAnd(absent)} are not present on this computer");
        }

        // The result ends with ". " so it can sit directly in front of the next sentence; it is
        // empty when nothing was skipped.
        return parts.Count == 0 ? string.Empty : Capitalise(string.Join("; ", parts)) + ". ";
    }

    private static string JoinAnd(IEnumerable<string> names)
    {
        var items = names.ToArray();
        // Gives "COM3", "COM3 and COM4", or "COM3, COM4 and COM5"; there is no Oxford comma.
        return items.Length switch
        {
            0 => string.Empty,
            1 => items[0],
            _ => string.Join(", ", items[..^1]) + " and " + items[^1],
        };
    }

    /// <summary>Upper-cases the first letter, for a sentence that opens with a port name.</summary>
    private static string Capitalise(string text) =>
        text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];

    /// <summary>The port out of a <c>tried</c> label of the form <c>COM3 — no reply</c>.</summary>
    private static string FirstWord(string entry)
    {
        var dash = entry.IndexOf('—');
        // Entries without a dash are returned whole.
        return dash < 0 ? entry : entry[..dash].Trim();
    }

    /// <summary>Drops everything up to the first <c>": "</c>, leaving the part that says something.</summary>
    private static string Shorten(string message)
    {
        var cut = message.IndexOf(": ", StringComparison.Ordinal);
        // Only the first ": " is cut; a message with none is kept as it is.
        return cut < 0 ? message : message[(cut + 2)..];
    }

    /// <summary>
    /// A copy of <paramref name="template"/> aimed at <paramref name="portName"/>, so the caller's settings object is
    /// never changed.
    /// </summary>
    private static SerialSettings On(SerialSettings template, string portName) => new()
    {
        SerialPort = portName,
        BaudRate = template.BaudRate,
        Parity = template.Parity,
        DataBits = template.DataBits,
        StopBits = template.StopBits,
        Handshake = template.Handshake,
        DtrEnable = template.DtrEnable,
        RtsEnable = template.RtsEnable,
        CommandTerminator = template.CommandTerminator,
        ResponseTerminator = template.ResponseTerminator,
        Timeout = template.Timeout,
    };
}
