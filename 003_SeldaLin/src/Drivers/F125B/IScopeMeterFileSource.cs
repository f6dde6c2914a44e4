namespace SeldaLin.Drivers.F125B;

/// <summary>
/// The instrument's memory as files, over its file transfer (<see cref="F125BDriver"/> gives the
/// layout). The application's FTP client is one; disposing it ends the connection.
/// </summary>
public interface IScopeMeterFileSource : IDisposable
{
    /// <summary>The names of the files in <paramref name="folder"/>.</summary>
    /// <exception cref="TransportException">The transfer failed.</exception>
    IReadOnlyList<string> ListFiles(string folder);

    /// <summary>The whole of one file.</summary>
    /// <exception cref="TransportException">The transfer failed.</exception>
    byte[] ReadFile(string path);
}
