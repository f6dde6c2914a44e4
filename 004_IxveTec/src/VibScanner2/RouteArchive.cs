using IxveTec.Archives;

namespace IxveTec.VibScanner2;

/// <summary>
/// Unpacks a route archive and finds the folder inside it that holds the route.
/// </summary>
public static class RouteArchive
{
    /// <summary>The file in a route folder that holds the route's tree.</summary>
    public const string TreeFileName = "tree.xml";

    /// <summary>The file the instrument writes a measurement's collected data to.</summary>
    public const string BundleFileName = "route.txt";

    /// <summary>The folder a multiple measurement's result documents and sample files are held in.</summary>
    public const string ResultsFolderName = "results";

    /// <summary>
    /// Extracts a route archive into <paramref name="destinationFolder"/> and returns the folder
    /// that holds the route.
    /// </summary>
    public static string Extract(string archivePath, string destinationFolder)
    {
        // The check is made before the destination folder is created, so a wrong path leaves
        // nothing behind on disk.
        if (!File.Exists(archivePath))
        {
            throw new VibScanner2FormatException(
                "The file could not be found:" + Environment.NewLine + archivePath);
        }

        Directory.CreateDirectory(destinationFolder);

        try
        {
            // Any failure to unpack is rethrown as a format error, so the caller sees one
            // exception type with advice for the user.
            TarExtractor.ExtractToDirectory(archivePath, destinationFolder);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException)
        {
            throw new VibScanner2FormatException(
                "This file could not be unpacked as a route archive." + Environment.NewLine + Environment.NewLine +
                "A VIBSCANNER 2 route is a .tar file copied from the instrument, or exported by the " +
                "software that built the route. " + ex.Message, ex);
        }

        return FindRouteRoot(destinationFolder);
    }

    /// <summary>
    /// Finds the folder that holds the route inside an extracted tree. The search looks first for
    /// a folder with a tree.xml, then for one with a route.txt, and then for one with a results
    /// folder.
    /// </summary>
    public static string FindRouteRoot(string folder)
    {
        // The route may be nested below the extracted folder, so the search goes up to two levels down.
        var root =
            Search(folder, candidate => File.Exists(Path.Combine(candidate, TreeFileName))) ??
            Search(folder, candidate => File.Exists(Path.Combine(candidate, BundleFileName))) ??
            Search(folder, candidate => Directory.Exists(Path.Combine(candidate, ResultsFolderName)));

        if (root is null)
        {
            throw new VibScanner2FormatException(
                "This archive does not contain a route: nothing in it holds a " + TreeFileName + ", a " +
                BundleFileName + " or a " + ResultsFolderName + " folder." + Environment.NewLine +
                Environment.NewLine +
                "The file to import is the route .tar file itself, not an archive of several of them.");
        }

        return root;
    }

    /// <summary>
    /// Returns the folder itself when it is a route. Otherwise it returns the first route found
    /// within <paramref name="depth"/> levels below it. Shallower folders are preferred, and
    /// siblings are taken in ordinal order.
    /// </summary>
    private static string? Search(string folder, Func<string, bool> isRoot, int depth = 2)
    {
        // The folder is tested before its children, so an archive that unpacks the route at its
        // top level is taken as is.
        if (isRoot(folder))
        {
            return folder;
        }

        if (depth == 0)
        {
            return null;
        }

        // Children are sorted ordinally so the same archive always yields the same root, whatever
        // order the file system lists folders in.
        var children = Directory.EnumerateDirectories(folder).OrderBy(child => child, StringComparer.Ordinal).ToArray();
        // All siblings are tested before any of them is searched deeper, which makes the search
        // breadth-first by level.
        foreach (var child in children)
        {
            if (isRoot(child))
            {
                return child;
            }
        }

        foreach (var child in children)
        {
            // Each level down reduces the depth by one. With the default of 2, the search reaches
            // grandchildren but goes no further.
            var found = Search(child, isRoot, depth - 1);
            if (found is not null)
            {
                return found;
            }
        }

        return null;
    }
}
