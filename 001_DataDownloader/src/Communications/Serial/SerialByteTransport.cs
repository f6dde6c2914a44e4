using System.IO.Ports;

namespace DataDownloader.Communications.Serial;

/// <summary>
/// The pure-byte face of a serial session — <c>Write</c>, <c>ReadExact</c>, <c>ClearInput</c> and <c>SetBaud</c> over a
/// <see cref="SerialPort"/>. No terminators and no command framing: it is <b>synchronous</b>.
/// </summary>
public sealed class SerialByteTransport : SeldaLin.Transport.IByteTransport
{
    private readonly SerialPort _port;
    private readonly SeldaLin.Engine.Pacing _pacing;
    private readonly string _framing;
    private string _description;
    private bool _disposed;

    /// <summary>Creates and immediately opens the port.</summary>
    /// <exception cref="SeldaLin.TransportException">The port could not be opened.</exception>
    public SerialByteTransport(
        DataDownloader.Models.SerialSettings settings,
        SeldaLin.Engine.Pacing pacing)
    {
        ArgumentNullException.ThrowIfNull(settings);
        _pacing = pacing;

        _port = SerialSettingsMapper.CreatePort(settings);
        // This builds a label such as "COM3 9600 8N1", used in every error message this transport
        // throws; SetBaud rebuilds it with the new rate.
        _framing = $"{settings.DataBits}{ParityCode(settings.Parity)}{settings.StopBits}";
        _description = $"{settings.SerialPort} {settings.BaudRate} {_framing}";
        try
        {
            _port.Open();
            // Bytes left over from earlier traffic are discarded so the first reply is read clean.
            _port.DiscardInBuffer();
            _port.DiscardOutBuffer();
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or ArgumentException)
        {
            // If Open fails, the port is disposed here because the caller never gets an object to
            // dispose.
            _port.Dispose();
            throw new SeldaLin.TransportException($"Could not open {settings.SerialPort}: {ex.Message}", ex);
        }
    }

    public void Write(ReadOnlySpan<byte> bytes)
    {
        try
        {
            // SerialPort has no span overload, so the bytes are copied to an array for each write.
            _port.Write(bytes.ToArray(), 0, bytes.Length);
        }
        catch (Exception ex) when (ex is System.IO.IOException or InvalidOperationException or TimeoutException)
        {
            throw new SeldaLin.TransportException($"Failed to send to {_description}: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Fills <paramref name="buffer"/>, waiting at most the time the pacing allows for that many bytes
    /// (<see cref="SeldaLin.Engine.TransportTimeouts.Compute"/>), and otherwise throws
    /// <see cref="SeldaLin.TransportTimeoutException"/> with the bytes that did arrive already in the buffer.
    /// </summary>
    public void ReadExact(Span<byte> buffer)
    {
        var elapsed = System.Diagnostics.Stopwatch.StartNew();
        var allowed = SeldaLin.Engine.TransportTimeouts.Compute(_pacing, buffer.Length);
        var chunk = new byte[buffer.Length];
        var got = 0;

        while (got < buffer.Length)
        {
            var remaining = allowed - elapsed.Elapsed;
            if (remaining <= TimeSpan.Zero)
            {
                throw new SeldaLin.TransportTimeoutException(got, buffer.Length);
            }

            try
            {
                _port.ReadTimeout = (int)Math.Ceiling(remaining.TotalMilliseconds);
                var read = _port.Read(chunk, 0, buffer.Length - got);
                chunk.AsSpan(0, read).CopyTo(buffer[got..]);
                got += read;
            }
            catch (TimeoutException)
            {
                throw new SeldaLin.TransportTimeoutException(got, buffer.Length);
            }
            catch (Exception ex) when (ex is System.IO.IOException or InvalidOperationException)
            {
                throw new SeldaLin.TransportException($"Failed to read from {_description}: {ex.Message}", ex);
            }
        }
    }

    public void ClearInput()
    {
        try
        {
            _port.DiscardInBuffer();
        }
        catch (Exception ex) when (ex is System.IO.IOException or InvalidOperationException)
        {
            throw new SeldaLin.TransportException($"Failed to clear {_description}: {ex.Message}", ex);
        }
    }

    public void SetBaud(int baud)
    {
        try
        {
            // Let buffered output drain before reconfiguring.
            _port.BaseStream.Flush();
            _port.BaudRate = baud;
            _description = $"{_port.PortName} {baud} {_framing}";

            // Drop anything left over from the old rate.
            _port.DiscardInBuffer();
            _port.DiscardOutBuffer();
        }
        catch (Exception ex) when (ex is System.IO.IOException or InvalidOperationException or ArgumentOutOfRangeException)
        {
            throw new SeldaLin.TransportException($"Could not switch {_description} to {baud} baud.", ex);
        }
    }

    public string Describe() => _description;

    public void Dispose()
    {
        // Dispose may be called twice; the second call does nothing.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        try
        {
            if (_port.IsOpen)
            {
                _port.Close();
            }
        }
        catch (System.IO.IOException)
        {
            // the device may already be gone; the port handle is released by Dispose below regardless
        }

        // This runs even when Close threw an IOException, so the handle is always released.
        _port.Dispose();
    }

    private static char ParityCode(DataDownloader.Models.ParityOption parity) => parity switch
    {
        DataDownloader.Models.ParityOption.Even => 'E',
        DataDownloader.Models.ParityOption.Odd => 'O',
        DataDownloader.Models.ParityOption.Mark => 'M',
        DataDownloader.Models.ParityOption.Space => 'S',
        _ => 'N',
    };
}
