using System.Diagnostics;
using System.IO;

namespace DataDownloader.Services;

/// <summary>
/// Shows a folder in the Windows shell, by starting its path with
/// <see cref="ProcessStartInfo.UseShellExecute"/> so that the shell opens it.
/// </summary>
public static class ShellFolder
{
    /// <summary>
    /// Asks the shell to show <paramref name="path"/>.
    /// </summary>
    /// <returns>
    /// <c>true</c> if the shell was asked to open the folder; <c>false</c> if the path is
    /// empty, is not a folder, or could not be opened.
    /// </returns>
    public static bool TryOpen(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        // A folder that cannot be opened is reported as false rather than thrown.
        try
        {
            // Checked before starting the shell, so a file path is never opened by its associated
            // program.
            if (!Directory.Exists(path))
            {
                return false;
            }

            var info = new ProcessStartInfo(path) { UseShellExecute = true };
            // Only the handle is disposed; the opened folder window stays open.
            Process.Start(info)?.Dispose();
            return true;
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return false;
        }
    }
}
