using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Text;
using DataDownloader.Communications.Interfaces;
using DataDownloader.Models;

namespace DataDownloader.Communications.Serial;

/// <summary>
/// <see cref="IInstrumentCommunicator"/> over a <see cref="SerialPort"/> for serial-only instruments — terminator-framed
/// messages per <see cref="SerialSettings"/>.
/// </summary>
public sealed class SerialInstrumentCommunicator : IInstrumentCommunicator
{
    private readonly SerialPort _serialPort;
    private readonly string _commandTerminator;
    private readonly string _responseTerminator;
    /// <summary>
    /// A single-slot semaphore keeps each command and its reply together, so concurrent queries
    /// cannot interleave on the wire.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    private bool _disposed;

    public InterfaceType InterfaceType => InterfaceType.Serial;

    public bool IsOpen => _serialPort.IsOpen;

    /// <param name="settings">The <b>aggregate</b> <see cref="SerialSettings"/> this instrument is connected with (not one owned by a service).</param>
    public SerialInstrumentCommunicator(SerialSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        _commandTerminator = SerialSettingsMapper.ToTerminatorString(settings.CommandTerminator);
        _responseTerminator = SerialSettingsMapper.ToTerminatorString(settings.ResponseTerminator);
        _serialPort = SerialSettingsMapper.CreatePort(settings);
    }

    public void Open()
    {
        if (_serialPort.IsOpen)
        {
            return;
        }

        _serialPort.Open();
        _serialPort.DiscardInBuffer();
        _serialPort.DiscardOutBuffer();
    }

    public void Close()
    {
        if (_serialPort.IsOpen)
        {
            _serialPort.Close();
        }
    }

    public async Task<string> QueryAsync(string command, int timeoutMilliseconds, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(command);

        await _lock.WaitAsync(cancellationToken);
        try
        {
            // The port opens lazily, which lets a query reopen it after a timeout or cancellation
            // closed it.
            Open();
            // The terminator is added only when it is missing, so callers may pass commands
            // already framed.
            if (!command.EndsWith(_commandTerminator, StringComparison.Ordinal))
            {
                command += _commandTerminator;
            }

            var message = Encoding.ASCII.GetBytes(command);
            await _serialPort.BaseStream.WriteAsync(message, cancellationToken);
            await _serialPort.BaseStream.FlushAsync(cancellationToken);
            // The reply comes back without its terminator.
            return await ReadUntilTerminationAsync(_serialPort.BaseStream, _responseTerminator, timeoutMilliseconds, cancellationToken);
        }
        catch (TimeoutException)
        {
            // A mid-command timeout leaves the port in an unknown state — drop it so the next query reopens it.
            Close();
            throw;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            Close();
            throw;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An I/O failure leaves the port broken, so it is dropped too and the next query reopens it.
            Close();
            throw new InvalidOperationException("Connection to the instrument was lost.", ex);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Reads <b>one byte at a time</b> until <paramref name="termination"/> arrives, so nothing past the reply is taken
    /// from the port.
    /// </summary>
    private static async Task<string> ReadUntilTerminationAsync(Stream stream, string termination, int timeoutMilliseconds, CancellationToken cancellationToken)
    {
        var reply = new StringBuilder();
        var buffer = new byte[1];
        var sw = Stopwatch.StartNew();

        while (true)
        {
            // The deadline covers the whole reply rather than each byte: a slow trickle still
            // times out after timeoutMilliseconds in total.
            var remaining = timeoutMilliseconds - (int)sw.ElapsedMilliseconds;
            if (remaining <= 0)
            {
                throw new TimeoutException($"Instrument did not respond with a complete message within {timeoutMilliseconds}ms.");
            }

            // The read is started without the token; cancellation is watched through the delay
            // task instead. A read that loses the race keeps running until the port is closed.
            var readTask = stream.ReadAsync(buffer, 0, 1, CancellationToken.None);
            var delayTask = Task.Delay(remaining, cancellationToken);

            var finished = await Task.WhenAny(readTask, delayTask);

            if (finished == delayTask)
            {
                // Cancelled rather than timed out: report the cancellation, not a silent instrument.
                cancellationToken.ThrowIfCancellationRequested();
                throw new TimeoutException($"Instrument did not respond with a complete message within {timeoutMilliseconds}ms.");
            }

            var count = await readTask;
            if (count == 0)
            {
                throw new TimeoutException("The instrument closed the connection before sending a complete response.");
            }

            // Each byte is widened straight to a char, so replies are treated as single-byte text.
            reply.Append((char)buffer[0]);

            // The check scans the whole reply after every byte, so a reply that never terminates
            // costs more with each byte read. Multi-character terminators such as "\r\n" still
            // match once fully received.
            if (reply.ToString().EndsWith(termination, StringComparison.Ordinal))
            {
                var text = reply.ToString();
                return text[..^termination.Length];
            }
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The port is closed before the semaphore is disposed. A query still waiting on the lock
        // would fault rather than run against a disposed port.
        Close();
        _serialPort.Dispose();
        _lock.Dispose();
        _disposed = true;
        GC.SuppressFinalize(this);
    }
}
