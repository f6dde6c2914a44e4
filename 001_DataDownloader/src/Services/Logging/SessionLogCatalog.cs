using System.IO;

namespace DataDownloader.Services.Logging;

/// <summary>
/// Reads the folder session logs are written to, and removes the ones that are old.
/// </summary>
public static class SessionLogCatalog
{
    /// <summary>How long a log is kept before it may be removed.</summary>
    public static readonly TimeSpan RetentionPeriod = TimeSpan.FromDays(30);

    /// <summary>
    /// The full path of every session log, newest first.
    /// </summary>
    public static IReadOnlyList<string> ListPaths(string? folder = null)
    {
        try
        {
            folder ??= SessionLogPaths.Folder;
            if (!Directory.Exists(folder))
            {
                return [];
            }

            // Newest first by name, which is by start time: the stamp leads.
            return Directory.EnumerateFiles(folder, SessionLogName.SearchPattern, SearchOption.TopDirectoryOnly)
                .OrderByDescending(Path.GetFileName, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    /// <summary>
    /// Deletes the logs older than <paramref name="olderThan"/> and returns how many were
    /// removed.
    /// </summary>
    /// <remarks>
    /// Age is read from the file name rather than the file's own timestamp, so only logs
    /// whose name can be parsed are candidates: a <c>.log</c> of another name is left alone.
    /// </remarks>
    public static int Purge(TimeSpan olderThan, DateTime? now = null, string? folder = null)
    {
        DateTime cutoff = (now ?? DateTime.Now) - olderThan;
        int removed = 0;

        foreach (string path in ListPaths(folder))
        {
            // Logs exactly at the cutoff are kept; with the default clock a 30-day period removes
            // only logs started more than 30 days ago.
            if (!SessionLogName.TryParse(Path.GetFileName(path), out DateTime when, out _) || when >= cutoff)
            {
                continue;
            }

            try
            {
                File.Delete(path);
                removed++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A log is never worth failing a scan or a download over.
            }
        }

        return removed;
    }
}
