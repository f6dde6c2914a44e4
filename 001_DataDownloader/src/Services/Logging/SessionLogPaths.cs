using System.IO;

namespace DataDownloader.Services.Logging;

/// <summary>
/// Decides where the application's log files live.
/// </summary>
/// <remarks>
/// <para>
/// They are written under <see cref="Environment.SpecialFolder.CommonApplicationData"/>, so the logs
/// of every account end up in the one folder.
/// </para>
/// <para>
/// That folder is not guaranteed to be writable. A failed directory creation or a failed write-probe
/// therefore falls back to <see cref="Environment.SpecialFolder.LocalApplicationData"/>. Only if that
/// too is refused does <see cref="Folder"/> hand back the shared path, where writing then fails on
/// its own.
/// </para>
/// <para>
/// The folder is resolved once and kept for the rest of the process.
/// </para>
/// </remarks>
public static class SessionLogPaths
{
    /// <summary>
    /// Guards the one-time resolve so two threads never probe the folders at the same time.
    /// </summary>
    private static readonly object Gate = new();

    private const string Leaf = "Selmetra\\Data Downloader\\Logs";

    private static string? _folder;

    /// <summary>The folder the log files are written to, created on first access.</summary>
    public static string Folder
    {
        get
        {
            lock (Gate)
            {
                // Caches the first result, including a fallback; a folder that becomes writable
                // later is not picked up until restart.
                return _folder ??= Resolve();
            }
        }
    }

    /// <summary>
    /// True when <see cref="Folder"/> is the shared <c>%ProgramData%</c> folder, and false when the
    /// machine refused it and <see cref="Folder"/> fell back to the per-user one.
    /// </summary>
    /// <remarks>
    /// A log left under <c>%LOCALAPPDATA%</c> is found only by running the application with the
    /// same account, which is what the shared location exists to avoid.
    /// </remarks>
    public static bool IsShared => string.Equals(Folder, SharedPath, StringComparison.OrdinalIgnoreCase);

    /// <summary>The shared <c>%ProgramData%</c> folder, where the behaviour is the same for every account.</summary>
    private static string SharedPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Leaf);

    /// <summary>
    /// The per-user fallback under <see cref="Environment.SpecialFolder.LocalApplicationData"/>.
    /// </summary>
    private static string PerUserPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Leaf);

    /// <summary>
    /// Shared first, then per-user; when both fail the shared path is still returned, so callers
    /// always get a path.
    /// </summary>
    private static string Resolve()
    {
        var shared = SharedPath;
        if (CanWriteTo(shared))
        {
            return shared;
        }

        var perUser = PerUserPath;
        // Falling back to shared rather than null keeps Folder non-null; writes there then fail on
        // their own.
        return CanWriteTo(perUser) ? perUser : shared;
    }

    /// <summary>
    /// True when this process can create and write a file under <paramref name="folder"/>,
    /// which is what the log writer needs.
    /// </summary>
    private static bool CanWriteTo(string folder)
    {
        try
        {
            Directory.CreateDirectory(folder);

            // The process id keeps two processes from racing over one probe file; the probe is
            // removed straight away, so nothing is left behind in the folder.
            var probe = Path.Combine(folder, $".write-probe-{Environment.ProcessId}");
            // Writing a real file catches folders that exist but deny file creation, which
            // CreateDirectory alone would not show.
            File.WriteAllText(probe, string.Empty);
            File.Delete(probe);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // A folder that cannot be created, written or cleaned up fails the probe.
            return false;
        }
    }
}
