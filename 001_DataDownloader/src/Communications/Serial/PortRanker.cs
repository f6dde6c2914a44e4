using DataDownloader.Models;

namespace DataDownloader.Communications.Serial;

/// <summary>
/// Turns what <see cref="ISerialPortEnumerator.List"/> reports into the order a port is worth looking for
/// an instrument on. Pure: it never touches the registry or SetupAPI, so it is the one part of port detection a unit
/// test can exercise exhaustively.
/// </summary>
public static class PortRanker
{
    /// <summary>
    /// Orders <paramref name="ports"/> by <see cref="PortCandidate.Confidence"/>; within an equal band, incoming
    /// Bluetooth ports come last, then ports are ordered by number.
    /// </summary>
    /// <param name="ports">Everything the scan returned, including Bluetooth serial ports.</param>
    /// <param name="device">
    /// The instrument the user has selected, when they have made their choice before detecting. Its USB IDs earn
    /// that model's ports the best band; pass <see langword="null"/> to settle on general knowledge alone.
    /// </param>
    /// <param name="catalog">
    /// The instruments this build knows about, so a cable that belongs to <i>another</i> model still ranks above a
    /// cable it has never heard of.
    /// </param>
    public static IReadOnlyList<PortCandidate> Rank(
        IEnumerable<SerialPortInfo> ports,
        Device? device,
        IEnumerable<Device>? catalog = null)
    {
        // Device and catalog may be null; a null set simply matches nothing.
        ArgumentNullException.ThrowIfNull(ports);

        var mine = IdSet(device is null ? null : new[] { device });
        var known = IdSet(catalog);

        // The sort uses the enum's numeric order, so the PortConfidence members must stay declared
        // best-first. OrderBy is stable, so ports tied on all three keys keep the scan's order.
        return ports
            .Select(port => Classify(port, mine, known))
            .OrderBy(c => c.Confidence)
            .ThenBy(c => c.Port.IsIncomingBluetooth)
            .ThenBy(c => c.Port.Number)
            .ToList();
    }

    private static PortCandidate Classify(SerialPortInfo port, HashSet<string> mine, HashSet<string> known)
    {
        // Bluetooth is decided before USB IDs, so a Bluetooth port can never rank as the
        // instrument.
        if (port.Bus == PortBus.Bluetooth)
        {
            return new PortCandidate(port,
                PortConfidence.Bluetooth,
                port.IsIncomingBluetooth ? $"Bluetooth: this PC's incoming port, not a device"
                                         : $"Bluetooth device {port.BluetoothAddress} (not searched)");
        }

        var usbId = port.UsbId;
        if (usbId is not null)
        {
            // The selected device is checked before the catalog, so its IDs win even when the
            // catalog lists them as well.
            if (mine.Contains(usbId))
            {
                return new PortCandidate(port, PortConfidence.ThisInstrument, "this instrument");
            }

            if (known.Contains(usbId))
            {
                return new PortCandidate(port, PortConfidence.KnownAdapter, Describe(port) + " — a cable this range uses");
            }
        }

        // Any bus that is not named here falls into the USB-serial band rather than being dropped.
        return new PortCandidate(port, port.Bus switch
        {
            PortBus.Usb => PortConfidence.UsbSerial,
            PortBus.Onboard => PortConfidence.Onboard,
            _ => PortConfidence.UsbSerial,
        }, Describe(port));
    }

    /// <summary>
    /// What to show of the port's friendly name: the part that says what it <i>is</i>, with the trailing port name
    /// stripped off — the same name is already leading the line.
    /// </summary>
    private static string Describe(SerialPortInfo port)
    {
        var friendly = port.FriendlyName;
        // Only the last "(COM" counts, so "Adapter (COM3)" becomes "Adapter". An index of 0 means
        // the whole name is the port tag, and it is left alone.
        var index = friendly.LastIndexOf("(COM", StringComparison.OrdinalIgnoreCase);

        if (index > 0)
        {
            friendly = friendly[..index].TrimEnd();
        }

        // A friendly name that only repeats the port name gives an empty note, keeping
        // PortCandidate's rule that the note never contains the port name.
        return string.Equals(friendly, port.PortName, StringComparison.OrdinalIgnoreCase) ? string.Empty : friendly;
    }

    private static HashSet<string> IdSet(IEnumerable<Device>? devices)
    {
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (devices is null)
        {
            return ids;
        }

        foreach (var device in devices)
        {
            foreach (var usbId in device.UsbIds)
            {
                // Entries are trimmed and compared ignoring case, so " 0403:6001 " and "0403:6001"
                // match.
                ids.Add(usbId.Trim());
            }
        }

        return ids;
    }
}
