using System.IO;
using HidSharp;
using SeldaLin;
using SeldaLin.Transport;

namespace DataDownloader.Communications.Hid;

/// <summary>
/// A USB HID device as a byte pipe, through HidSharp. Each write is one output report, its first byte the report id
/// (the frames HidPacketLink builds); the input reports the device sends are queued whole and read out as bytes.
/// </summary>
public sealed class HidByteTransport : IByteTransport
{
    private readonly HidStream _stream;
    private readonly int _outputLength;
    private readonly byte[] _report;
    private readonly Queue<byte> _received = new();
    private readonly int _timeoutMilliseconds;
    private readonly string _description;

    private HidByteTransport(HidDevice device, HidStream stream, int timeoutMilliseconds, string description)
    {
        _stream = stream;
        _outputLength = device.GetMaxOutputReportLength();
        _report = new byte[Math.Max(device.GetMaxInputReportLength(), 1)];
        _timeoutMilliseconds = timeoutMilliseconds;
        _description = description;
    }

    /// <summary>Opens the first attached device with these ids.</summary>
    /// <param name="timeoutMilliseconds">The longest a read waits for the device's reply.</param>
    /// <exception cref="TransportException">No such device is attached, or it could not be opened.</exception>
    public static IByteTransport Open(int vendorId, int productId, int timeoutMilliseconds)
    {
        var description = $"USB HID {vendorId:X4}:{productId:X4}";
        var device = DeviceList.Local.GetHidDevices(vendorId, productId).FirstOrDefault()
                     ?? throw new TransportException(
                         $"No {description} device is connected. Check the USB cable, and that the instrument is switched on.");

        if (!device.TryOpen(out HidStream stream))
        {
            throw new TransportException($"Could not open {description}. Close any other program that is using it.");
        }

        stream.ReadTimeout = Math.Max(timeoutMilliseconds, 1);
        return new HidByteTransport(device, stream, timeoutMilliseconds, description);
    }

    /// <summary>Sends the bytes as one output report, padded with zeros to the device's report length.</summary>
    public void Write(ReadOnlySpan<byte> bytes)
    {
        var report = new byte[Math.Max(bytes.Length, _outputLength)];
        bytes.CopyTo(report);
        try
        {
            _stream.Write(report);
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or ObjectDisposedException)
        {
            throw new TransportException($"Failed to send to {_description}: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Fills <paramref name="buffer"/> from the device's input reports, waiting at most the timeout it was opened with,
    /// and otherwise throws <see cref="TransportTimeoutException"/> with the bytes that did arrive already in it.
    /// </summary>
    public void ReadExact(Span<byte> buffer)
    {
        var elapsed = System.Diagnostics.Stopwatch.StartNew();
        var got = 0;

        while (true)
        {
            while (got < buffer.Length && _received.TryDequeue(out var value))
            {
                buffer[got++] = value;
            }

            if (got == buffer.Length)
            {
                return;
            }

            var remaining = _timeoutMilliseconds - (int)elapsed.ElapsedMilliseconds;
            if (remaining <= 0)
            {
                throw new TransportTimeoutException(got, buffer.Length);
            }

            try
            {
                _stream.ReadTimeout = remaining;
                var read = _stream.Read(_report, 0, _report.Length);
                foreach (var value in _report.AsSpan(0, read))
                {
                    _received.Enqueue(value);
                }
            }
            catch (TimeoutException)
            {
                throw new TransportTimeoutException(got, buffer.Length);
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException)
            {
                throw new TransportException($"Failed to read from {_description}: {ex.Message}", ex);
            }
        }
    }

    /// <summary>Drops the reports already received and not yet read.</summary>
    public void ClearInput() => _received.Clear();

    /// <summary>A USB HID link has no line speed, so this has nothing to set.</summary>
    public void SetBaud(int baud)
    {
    }

    public string Describe() => _description;

    public void Dispose() => _stream.Dispose();
}
