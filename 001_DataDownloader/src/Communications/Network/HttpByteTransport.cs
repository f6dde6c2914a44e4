using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using SeldaLin;
using SeldaLin.Engine;
using SeldaLin.Transport;

namespace DataDownloader.Communications.Network;

/// <summary>
/// A WiFi instrument's HTTP port as a byte pipe. HTTP/1.0 closes the connection after each reply,
/// so every request goes out on a connection of its own, and the end of a connection ends what can
/// be read.
/// </summary>
public sealed class HttpByteTransport : IByteTransport
{
    private readonly string _host;
    private readonly int _port;
    private readonly Pacing _pacing;
    private TcpClient? _client;
    private NetworkStream? _stream;
    private bool _requested;

    private HttpByteTransport(string host, int port, Pacing pacing)
    {
        _host = host;
        _port = port;
        _pacing = pacing;
    }

    /// <summary>Connects at once, so an instrument that is not there is known before the first request.</summary>
    /// <exception cref="TransportException">Nothing answered at the address.</exception>
    public static IByteTransport Open(string host, int port, Pacing pacing)
    {
        ArgumentException.ThrowIfNullOrEmpty(host);
        var transport = new HttpByteTransport(host, port, pacing);
        transport.Connect();
        return transport;
    }

    public void Write(ReadOnlySpan<byte> bytes)
    {
        if (_stream is null || _requested)
        {
            Connect();
        }

        try
        {
            _stream!.Write(bytes);
            _requested = true;
        }
        catch (IOException ex)
        {
            throw new TransportException($"Failed to send to {Describe()}: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Waits at most the read constant plus the per-byte allowance for the whole buffer. A
    /// connection the instrument closed reads as a timeout with the bytes that came.
    /// </summary>
    public void ReadExact(Span<byte> buffer)
    {
        var allowed = _pacing.ReadTimeoutConstant + _pacing.PerByteTimeout * buffer.Length;
        var elapsed = Stopwatch.StartNew();
        int got = 0;
        while (got < buffer.Length)
        {
            var remaining = allowed - elapsed.Elapsed;
            if (_stream is null || remaining <= TimeSpan.Zero)
            {
                throw new TransportTimeoutException(got, buffer.Length);
            }

            int read;
            try
            {
                _client!.ReceiveTimeout = (int)Math.Ceiling(remaining.TotalMilliseconds);
                read = _stream.Read(buffer[got..]);
            }
            catch (IOException ex) when (ex.InnerException is SocketException { SocketErrorCode: SocketError.TimedOut })
            {
                throw new TransportTimeoutException(got, buffer.Length);
            }
            catch (IOException ex)
            {
                throw new TransportException($"Failed to read from {Describe()}: {ex.Message}", ex);
            }

            if (read == 0)
            {
                throw new TransportTimeoutException(got, buffer.Length);
            }

            got += read;
        }
    }

    /// <summary>A connection that has carried a request is finished with; the next request opens another.</summary>
    public void ClearInput()
    {
        if (_requested)
        {
            Close();
        }
    }

    /// <summary>A network link has no line speed.</summary>
    public void SetBaud(int baud)
    {
    }

    public string Describe() => $"{_host}:{_port} (WiFi)";

    public void Dispose() => Close();

    private void Connect()
    {
        Close();
        var client = new TcpClient();
        try
        {
            using var timeout = new CancellationTokenSource(_pacing.ReadTimeoutConstant);
            client.ConnectAsync(_host, _port, timeout.Token).AsTask().GetAwaiter().GetResult();
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException)
        {
            client.Dispose();
            throw new TransportException($"Could not connect to {Describe()}: {ex.Message}", ex);
        }

        _client = client;
        _stream = client.GetStream();
    }

    private void Close()
    {
        _stream?.Dispose();
        _client?.Dispose();
        _stream = null;
        _client = null;
        _requested = false;
    }
}
