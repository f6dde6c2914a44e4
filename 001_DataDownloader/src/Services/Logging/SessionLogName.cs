using System.Globalization;
using System.Text;

namespace DataDownloader.Services.Logging;

/// <summary>
/// Names and parses the per-session log files.
/// </summary>
/// <remarks>
/// <para>
/// Every session gets its own file. All of them live in one shared folder and are told apart by
/// their file names: when the session started, and the instrument it was for when there was one.
/// </para>
/// <para>
/// The build and the parse are the two halves of one rule. Keeping them side by side is what keeps
/// them from drifting apart.
/// </para>
/// </remarks>
public static class SessionLogName
{
    /// <summary>The file extension every session log carries.</summary>
    public const string Extension = ".log";

    /// <summary>Matches every file that can, by the naming convention, be a session log.</summary>
    public const string SearchPattern = "*" + Extension;

    /// <summary>
    /// Fixed width and most significant field first, so an ordinal sort of the names is also a sort
    /// by start time.
    /// </summary>
    private const string TimestampFormat = "yyyyMMdd-HHmmss";

    /// <summary>
    /// Two underscores never survive Slug, which emits at most one separator in a row and never two
    /// underscores together.
    /// </summary>
    private const string Separator = "__";

    /// <summary>
    /// Caps the instrument half; a longer name is cut rather than rejected, so the parsed
    /// instrument may be shorter than the one given.
    /// </summary>
    private const int MaxSlugLength = 60;

    /// <summary>
    /// The file name for the session that started at <paramref name="startedAt"/>, downloading
    /// from <paramref name="instrument"/> (or a blank for one that could not be detected).
    /// </summary>
    /// <remarks>
    /// <para>
    /// The timestamp is fixed-width and most significant first, so sorting the names as plain text
    /// puts the newest session at the end.
    /// </para>
    /// <para>
    /// The separator between the two halves is two underscores, which can never occur inside the
    /// slugified instrument: the slug keeps only ASCII letters, digits, hyphens and dots, and
    /// collapses every other run into a single underscore or hyphen. That is what lets
    /// <see cref="TryParse"/> split the name back into its two halves.
    /// </para>
    /// </remarks>
    public static string Build(DateTime startedAt, string? instrument)
    {
        return startedAt.ToString(TimestampFormat, CultureInfo.InvariantCulture) + Separator + Slug(instrument) + Extension;
    }

    /// <summary>
    /// Reads a file name back into the time a session started and the instrument it was for, or
    /// returns <see langword="false"/> when the name is not one of ours.
    /// </summary>
    /// <remarks>
    /// Returning <see langword="false"/> rather than throwing lets a caller apply one rule to every
    /// file in the folder and quietly pass over a file that does not follow the naming convention.
    /// </remarks>
    public static bool TryParse(string fileName, out DateTime startedAt, out string instrument)
    {
        // The out values are set before any early return, so a caller sees default and empty on
        // every false.
        startedAt = default;
        instrument = string.Empty;

        if (string.IsNullOrEmpty(fileName))
        {
            return false;
        }

        // The extension is optional and matched without case, so both "x.log" and "x.LOG" or a
        // bare stem parse.
        var stem = fileName.EndsWith(Extension, StringComparison.OrdinalIgnoreCase)
            ? fileName[..^Extension.Length]
            : fileName;

        // The first double underscore splits the name; the timestamp contains none, so the first
        // one is always the separator.
        var separatorIndex = stem.IndexOf(Separator, StringComparison.Ordinal);
        if (separatorIndex < 0)
        {
            return false;
        }

        var timestamp = stem[..separatorIndex];
        // Exact, invariant parse: "20240301-091500" is accepted, "2024-03-01" or a localised form
        // is not.
        if (!DateTime.TryParseExact(timestamp, TimestampFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out startedAt))
        {
            return false;
        }

        instrument = Unslug(stem[(separatorIndex + Separator.Length)..]);
        // An empty instrument half means the name is not one of ours, so "20240301-091500__.log"
        // returns false.
        return instrument.Length > 0;
    }

    private static string Slug(string? instrument)
    {
        if (string.IsNullOrWhiteSpace(instrument))
        {
            // A blank or whitespace instrument is written as "unknown", so every built name has a
            // non-empty instrument half.
            return "unknown";
        }

        var slug = new StringBuilder(instrument.Length);
        var previousWasSeparator = false;

        foreach (var character in instrument.Trim())
        {
            // Checked before appending, so the slug never exceeds MaxSlugLength characters.
            if (slug.Length >= MaxSlugLength)
            {
                break;
            }

            if (char.IsAsciiLetterOrDigit(character) || character is '-' or '.')
            {
                slug.Append(character);
                // A literal hyphen counts as a separator, so "A-/B" gives "A-B" rather than
                // "A--B".
                previousWasSeparator = character == '-';
                continue;
            }

            // Collapses a run of other characters into one separator: an underscore when the run
            // starts with a space, a hyphen otherwise.
            if (!previousWasSeparator)
            {
                slug.Append(character == ' ' ? '_' : '-');
                previousWasSeparator = true;
            }
        }

        // Strips separators left at either end, so " Selmetra 87 " becomes "Selmetra_87" and "/x/"
        // becomes "x".
        var result = slug.ToString().Trim('-', '_');
        return result.Length > 0 ? result : "unknown";
    }

    private static string Unslug(string slug)
    {
        // Only underscores are turned back into spaces; hyphens stay, so "Selmetra 87/V" comes back
        // as "Selmetra 87-V", not the original text.
        return slug.Replace('_', ' ').Trim();
    }
}
