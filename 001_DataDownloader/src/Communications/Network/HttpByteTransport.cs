using System.IO;
using System.Net.Sockets;
using SeldaLin;
using SeldaLin.Engine;
using SeldaLin.Transport;

namespace DataDownloader.Communications.Network;

/// <summary>
/// A WiFi instrument's HTTP server as a byte pipe: <c>HttpLink</c> writes each request over it and reads the reply.
/// Each request goes out on a connection of its own, as HTTP/1.0 closes one after every reply: clearing the input
/// closes the connection, and the next write opens a new one.
/// </summary>
public sealed class HttpByteTransport : IByteTransport
{
    private readonly string _host;
    private readonly int _port;
    private readonly Pacing _pacing;
    private TcpClient? _client;

    private HttpByteTransport(string host, int port, Pacing pacing)
    {
        _host = host;
        _port = port;
        _pacing = pacing;
    }

    /// <summary>A transport to <paramref name="host"/>:<paramref name="port"/>; it connects on the first write.</summary>
    public static IByteTransport Open(string host, int port, Pacing pacing)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(host);
        return new HttpByteTransport(host, port, pacing);
    }

    public void Write(ReadOnlySpan<byte> bytes)
    {
        try
        {
            if (_client is null)
            {
                _client = new TcpClient { NoDelay = true };
                if (!_client.ConnectAsync(_host, _port).Wait(TransportTimeouts.Compute(_pacing, 0)))
                {
                    throw new TimeoutException("the instrument did not answer");
                }
            }

            _client.GetStream().Write(bytes);
        }
        catch (Exception ex) when (ex is IOException or SocketException or TimeoutException or AggregateException)
        {
            Close();
            throw new TransportException($"Could not reach {Describe()}: {(ex as AggregateException)?.InnerException?.Message ?? ex.Message}", ex);
        }
    }

    /// <summary>
    /// Fills <paramref name="buffer"/>, waiting at most the time the pacing allows for that many bytes; when that
    /// passes, or the instrument closes the connection first, throws <see cref="TransportTimeoutException"/> with the
    /// bytes that did arrive already in the buffer.
    /// </summary>
    public void ReadExact(Span<byte> buffer)
    {
        var stream = _client?.GetStream() ?? throw new TransportTimeoutException(0, buffer.Length);
        var elapsed = System.Diagnostics.Stopwatch.StartNew();
        var allowed = TransportTimeouts.Compute(_pacing, buffer.Length);
        var got = 0;

        while (got < buffer.Length)
        {
            var remaining = allowed - elapsed.Elapsed;
            try
            {
                stream.ReadTimeout = Math.Max((int)Math.Ceiling(remaining.TotalMilliseconds), 1);
                var read = remaining > TimeSpan.Zero ? stream.Read(buffer[got..]) : 0;
                if (read == 0)
                {
                    throw new TransportTimeoutException(got, buffer.Length);
                }

                got += read;
            }
            catch (IOException ex) when (ex.InnerException is SocketException { SocketErrorCode: SocketError.TimedOut })
            {
                throw new TransportTimeoutException(got, buffer.Length);
            }
            catch (IOException ex)
            {
                Close();
                throw new TransportException($"Failed to read from {Describe()}: {ex.Message}", ex);
            }
        }
    }

    /// <summary>Drops the connection and whatever it still held; the next write opens a new one.</summary>
    public void ClearInput() => Close();

    /// <summary>A network link has no line speed, so this has nothing to set.</summary>
    public void SetBaud(int baud)
    {
    }

    public string Describe() => $"{_host}:{_port}";

    public void Dispose() => Close();

    private void Close()
    {
        _client?.Dispose();
        _client = null;
    }
}
