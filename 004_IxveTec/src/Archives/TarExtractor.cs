using System.Formats.Tar;
using System.IO.Compression;

namespace IxveTec.Archives;

/// <summary>
/// Reads and unpacks a <c>.tar</c> archive, or a <c>.tar.gz</c> one, which is told apart by its
/// gzip signature rather than by its name. A file that cannot be unpacked is refused with an
/// <see cref="IOException"/> or an <see cref="InvalidDataException"/>.
/// </summary>
public static class TarExtractor
{
    /// <summary>The size of a tar header block.</summary>
    private const int BlockSize = 512;

    /// <summary>Reads every entry of the archive into memory, in archive order.</summary>
    public static IEnumerable<TarEntry> Read(string archivePath)
    {
        using var archive = new MemoryStream();
        using (var stream = Open(archivePath))
        {
            stream.CopyTo(archive);
        }

        archive.Position = 0;
        var entries = new List<TarEntry>();
        Translate(() =>
        {
            using var reader = new TarReader(archive);
            while (reader.GetNextEntry() is { } entry)
            {
                // On a seekable stream the reader stops after the entry's padded data, so the
                // entry's own header block is the one just before the data.
                var dataStart = (int)(archive.Position - Padded(entry.Length));
                var header = archive.GetBuffer()[(dataStart - BlockSize)..dataStart];
                byte[]? content = null;
                if (entry.EntryType != TarEntryType.Directory)
                {
                    using var data = new MemoryStream();
                    entry.DataStream?.CopyTo(data);
                    content = data.ToArray();
                }

                entries.Add(new TarEntry(entry.Name, content!, header));
            }
        });
        return entries;
    }

    /// <summary>
    /// Unpacks the archive into <paramref name="destinationFolder"/>, which must exist. An entry
    /// that would land outside that folder is refused with an <see cref="IOException"/>.
    /// </summary>
    public static void ExtractToDirectory(string archivePath, string destinationFolder)
    {
        using var stream = Open(archivePath);
        Translate(() => TarFile.ExtractToDirectory(stream, destinationFolder, overwriteFiles: true));
    }

    /// <summary>Opens the archive, through a gzip decompressor when it starts with the gzip signature.</summary>
    private static Stream Open(string archivePath)
    {
        var file = File.OpenRead(archivePath);
        var signature = new byte[2];
        var read = file.ReadAtLeast(signature, 2, throwOnEndOfStream: false);
        file.Position = 0;
        return read == 2 && signature[0] == 0x1F && signature[1] == 0x8B
            ? new GZipStream(file, CompressionMode.Decompress)
            : file;
    }

    /// <summary>
    /// Runs <paramref name="work"/>, turning the reader's refusal of an entry type it cannot read or
    /// unpack into an <see cref="InvalidDataException"/>.
    /// </summary>
    private static void Translate(Action work)
    {
        try
        {
            work();
        }
        catch (Exception ex) when (ex is NotSupportedException or InvalidOperationException)
        {
            throw new InvalidDataException(ex.Message, ex);
        }
    }

    private static long Padded(long length) => (length + BlockSize - 1) / BlockSize * BlockSize;
}
