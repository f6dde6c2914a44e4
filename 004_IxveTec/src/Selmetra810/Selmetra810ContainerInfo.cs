namespace IxveTec.Selmetra810;

/// <summary>The kinds of file a Selmetra 810 tester's data comes in.</summary>
public enum Selmetra810ContainerKind
{
    /// <summary>
    /// The tester software's SQL Server Compact database (SelmetraDataDog.sdf). Any binary file
    /// that is not SQLite is taken for one, and the reader program decides whether it opens.
    /// </summary>
    Database,

    /// <summary>The SQLite database newer firmware writes (SelmetraDataDogSQLITE.sqlite).</summary>
    SqliteDatabase,

    /// <summary>
    /// A measurement log: plain text, a line of column names and then one line per measurement,
    /// fields separated by commas. It is read without the reader program.
    /// </summary>
    MeasurementLog,
}

/// <summary>What a source file is, told from its first bytes before its content is read.</summary>
public sealed class Selmetra810ContainerInfo
{
    /// <summary>How many leading bytes are looked at.</summary>
    private const int HeadLength = 512;

    private Selmetra810ContainerInfo(Selmetra810ContainerKind kind) => Kind = kind;

    /// <summary>Which container the file is.</summary>
    public Selmetra810ContainerKind Kind { get; }

    /// <summary>
    /// Reads the start of <paramref name="path"/>: a SQLite header makes a SQLite database, text
    /// with no zero byte a measurement log, and anything else a database for the reader program.
    /// </summary>
    /// <exception cref="FileNotFoundException">The file does not exist.</exception>
    internal static Selmetra810ContainerInfo Identify(string path)
    {
        byte[] head = new byte[HeadLength];
        int length;
        using (FileStream file = File.OpenRead(path))
        {
            length = file.ReadAtLeast(head, HeadLength, throwOnEndOfStream: false);
        }

        ReadOnlySpan<byte> start = head.AsSpan(0, length);
        if (start.StartsWith("SQLite format 3\0"u8))
        {
            return new Selmetra810ContainerInfo(Selmetra810ContainerKind.SqliteDatabase);
        }

        return new Selmetra810ContainerInfo(
            start.Contains((byte)0) ? Selmetra810ContainerKind.Database : Selmetra810ContainerKind.MeasurementLog);
    }
}
