using System.Globalization;
using System.Text.RegularExpressions;

namespace DataDownloader.Communications.Serial;

/// <summary>
/// One serial port of this computer, as <see cref="ISerialPortEnumerator.List"/> reports it: its name, what Windows
/// calls it, its hardware id, and what those say about the bus and cable behind it.
/// </summary>
public sealed partial record SerialPortInfo
{
    /// <summary>The name the port is opened by, such as <c>COM3</c>.</summary>
    public required string PortName { get; init; }

    /// <summary>What Windows calls it, such as <c>USB Serial Port (COM3)</c>; the port name when there is nothing more.</summary>
    public required string FriendlyName { get; init; }

    /// <summary>The device's hardware id, such as <c>USB\VID_0403&amp;PID_6001\A50285BI</c>; empty when unknown.</summary>
    public required string HardwareId { get; init; }

    /// <summary>The USB vendor and product id as <c>VVVV:PPPP</c>, the form catalogue entries list them in; null off USB.</summary>
    public string? UsbId { get; init; }

    public PortBus Bus { get; init; }

    /// <summary>
    /// A Bluetooth port that this PC listens on for other devices to connect to, rather than one that reaches a
    /// paired device.
    /// </summary>
    public bool IsIncomingBluetooth { get; init; }

    /// <summary>The paired device's address, such as <c>00:11:22:33:44:55</c>; empty when there is none.</summary>
    public string BluetoothAddress { get; init; } = string.Empty;

    /// <summary>The number the port name ends in (3 for COM3), for ordering; <see cref="int.MaxValue"/> when it has none.</summary>
    public int Number { get; init; }

    /// <summary>
    /// Describes a port from what the system says about it. The bus is read from the hardware id's enumerator
    /// (<c>USB\</c>, <c>FTDIBUS\</c>, <c>BTHENUM\</c>, <c>ACPI\</c>), the USB id from its <c>VID_</c> and <c>PID_</c>,
    /// and a Bluetooth port's remote address from the twelve hex digits that end its instance id (all zeros for an
    /// incoming port).
    /// </summary>
    public static SerialPortInfo Describe(string portName, string friendlyName, string hardwareId)
    {
        ArgumentNullException.ThrowIfNull(portName);
        friendlyName = string.IsNullOrWhiteSpace(friendlyName) ? portName : friendlyName.Trim();
        hardwareId ??= string.Empty;

        var usb = UsbIdPattern().Match(hardwareId);
        var number = TrailingNumber().Match(portName);
        var info = new SerialPortInfo
        {
            PortName = portName,
            FriendlyName = friendlyName,
            HardwareId = hardwareId,
            UsbId = usb.Success ? $"{usb.Groups[1].Value}:{usb.Groups[2].Value}".ToUpperInvariant() : null,
            Number = number.Success && int.TryParse(number.Value, NumberStyles.None, CultureInfo.InvariantCulture, out var n)
                ? n
                : int.MaxValue,
        };

        if (hardwareId.StartsWith(@"BTHENUM\", StringComparison.OrdinalIgnoreCase))
        {
            var address = BluetoothAddressPattern().Match(hardwareId);
            var remote = address.Success && address.Groups[1].Value.Any(c => c != '0')
                ? string.Join(':', address.Groups[1].Value.ToUpperInvariant().Chunk(2).Select(pair => new string(pair)))
                : string.Empty;
            return info with { Bus = PortBus.Bluetooth, IsIncomingBluetooth = remote.Length == 0, BluetoothAddress = remote };
        }

        return info with
        {
            Bus = info.UsbId is not null || hardwareId.StartsWith(@"USB\", StringComparison.OrdinalIgnoreCase)
                ? PortBus.Usb
                : hardwareId.StartsWith(@"ACPI\", StringComparison.OrdinalIgnoreCase) ||
                  hardwareId.Contains("PNP0501", StringComparison.OrdinalIgnoreCase)
                    ? PortBus.Onboard
                    : PortBus.Unknown,
        };
    }

    [GeneratedRegex(@"VID_([0-9A-F]{4})[&+]PID_([0-9A-F]{4})", RegexOptions.IgnoreCase)]
    private static partial Regex UsbIdPattern();

    [GeneratedRegex(@"[0-9]+$")]
    private static partial Regex TrailingNumber();

    [GeneratedRegex(@"&([0-9A-F]{12})_", RegexOptions.IgnoreCase)]
    private static partial Regex BluetoothAddressPattern();
}
