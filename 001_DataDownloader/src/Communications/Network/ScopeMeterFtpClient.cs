using System.IO;
using System.Net.Sockets;
using FluentFTP;
using FluentFTP.Exceptions;
using SeldaLin;
using SeldaLin.Drivers.F125B;

namespace DataDownloader.Communications.Network;

/// <summary>
/// The ScopeMeter's file transfer: an anonymous FTP connection to its memory, over FluentFTP.
/// A stop is honoured before each transfer.
/// </summary>
public sealed class ScopeMeterFtpClient : IScopeMeterFileSource
{
    private readonly FtpClient _client;
    private readonly CancellationToken _token;

    private ScopeMeterFtpClient(FtpClient client, CancellationToken token)
    {
        _client = client;
        _token = token;
    }

    /// <param name="timeoutMs">How long the connection and each transfer may wait on the instrument.</param>
    /// <exception cref="TransportException">The instrument's file transfer could not be reached.</exception>
    /// <exception cref="OperationCanceledException"><paramref name="token"/> was cancelled.</exception>
    public static ScopeMeterFtpClient Connect(string host, int timeoutMs, CancellationToken token, int port = 21)
    {
        token.ThrowIfCancellationRequested();
        var client = new FtpClient(host, "anonymous", "anonymous", port, new FtpConfig
        {
            ConnectTimeout = timeoutMs,
            ReadTimeout = timeoutMs,
            DataConnectionConnectTimeout = timeoutMs,
            DataConnectionReadTimeout = timeoutMs,
        });
        try
        {
            client.Connect();
            return new ScopeMeterFtpClient(client, token);
        }
        catch (Exception ex) when (IsTransferFailure(ex))
        {
            client.Dispose();
            throw new TransportException($"Could not open the file transfer at {host}: {ex.Message}", ex);
        }
    }

    public IReadOnlyList<string> ListFiles(string folder) => Transfer(folder, () => _client.GetNameListing(folder));

    public byte[] ReadFile(string path) => Transfer(path, () =>
        _client.DownloadBytes(out byte[] bytes, path) ? bytes : throw new TransportException($"Could not read {path}."));

    public void Dispose() => _client.Dispose();

    private T Transfer<T>(string path, Func<T> transfer)
    {
        _token.ThrowIfCancellationRequested();
        try
        {
            return transfer();
        }
        catch (Exception ex) when (IsTransferFailure(ex))
        {
            throw new TransportException($"Could not read {path}: {ex.Message}", ex);
        }
    }

    private static bool IsTransferFailure(Exception ex) => ex is FtpException or IOException or SocketException or TimeoutException;
}
