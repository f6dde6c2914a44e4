namespace IxveTec.Archives;

/// <summary>
///     One tar entry.
/// </summary>
public sealed class TarEntry
{
    internal TarEntry(string name, byte[] content, byte[] header)
    {
        Name = name;
        // A directory entry is given null content, even though the type says non-null; IsDirectory
        // relies on that null.
        Content = content;
        Header = header;
    }

    /// <summary>Gets the entry name.</summary>
    public string Name { get; }

    /// <summary>Gets the content, <c>null</c> for a directory entry.</summary>
    public byte[] Content { get; }

    /// <summary>Gets a value indicating whether the entry is a directory.</summary>
    public bool IsDirectory => Content is null;

    /// <summary>
    ///     Gets the header the entry was read with.
    /// </summary>
    internal byte[] Header { get; }
}
