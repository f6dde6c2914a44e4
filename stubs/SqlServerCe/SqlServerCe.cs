// Stand-in for System.Data.SqlServerCe (SQL Server Compact), which is Windows-only and not served.
// It keeps only the members 002's Program calls and hands the work on to Microsoft.Data.Sqlite: the
// "Data Source" file is opened as a SQLite database, the other keywords of the connection string are
// accepted and not used (there is no encryption, so Password has no effect), and the
// INFORMATION_SCHEMA.TABLES query is answered from the database's own table list.
using System.Data.Common;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlServerCe;

/// <summary>Raised when the database cannot be opened or a command on it fails.</summary>
public sealed class SqlCeException : DbException
{
    public SqlCeException(string message, Exception inner)
        : base(message, inner)
    {
    }
}

public sealed class SqlCeConnection : IDisposable
{
    private readonly SqliteConnection _connection;

    public SqlCeConnection(string connectionString)
    {
        var keywords = new DbConnectionStringBuilder { ConnectionString = connectionString };
        string path = keywords.TryGetValue("Data Source", out object? source) ? Convert.ToString(source) ?? "" : "";
        _connection = new SqliteConnection(
            new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadWrite, Pooling = false }.ToString());
    }

    /// <summary>Opens the file and reads its schema once, so a file that is not a database fails here.</summary>
    public void Open()
    {
        Translate(() =>
        {
            _connection.Open();
            using SqliteCommand probe = _connection.CreateCommand();
            probe.CommandText = "SELECT count(*) FROM sqlite_master";
            return probe.ExecuteScalar();
        });
    }

    public SqlCeCommand CreateCommand() => new(_connection.CreateCommand());

    public void Dispose() => _connection.Dispose();

    internal static T Translate<T>(Func<T> action)
    {
        try
        {
            return action();
        }
        catch (SqliteException error)
        {
            throw new SqlCeException(error.Message, error);
        }
    }
}

public sealed class SqlCeCommand : IDisposable
{
    private const string SqliteTableList =
        "SELECT name AS TABLE_NAME FROM sqlite_master " +
        "WHERE type = 'table' AND name NOT LIKE 'sqlite!_%' ESCAPE '!' ORDER BY name";

    private readonly SqliteCommand _command;

    internal SqlCeCommand(SqliteCommand command) => _command = command;

    public string CommandText { get; set; } = "";

    public SqlCeDataReader ExecuteReader()
    {
        // SQLite has no INFORMATION_SCHEMA; the table list comes from its own catalogue instead.
        // SQL Server Compact quotes [a]]b]; SQLite reads that as "a]b".
        _command.CommandText = CommandText.Contains("INFORMATION_SCHEMA.TABLES", StringComparison.OrdinalIgnoreCase)
            ? SqliteTableList
            : Regex.Replace(CommandText, @"\[((?:[^\]]|\]\])*)\]",
                m => "\"" + m.Groups[1].Value.Replace("]]", "]").Replace("\"", "\"\"") + "\"");
        return new SqlCeDataReader(SqlCeConnection.Translate(_command.ExecuteReader));
    }

    public void Dispose() => _command.Dispose();
}

public sealed class SqlCeDataReader : IDisposable
{
    private readonly SqliteDataReader _reader;

    internal SqlCeDataReader(SqliteDataReader reader) => _reader = reader;

    public int FieldCount => _reader.FieldCount;

    public bool Read() => SqlCeConnection.Translate(_reader.Read);

    public string GetName(int ordinal) => _reader.GetName(ordinal);

    public string GetString(int ordinal) => _reader.GetString(ordinal);

    /// <summary>
    /// The column's value as SQL Server Compact types it: SQLite keeps date-times as text and bits as
    /// integers, so the declared column type decides those two; everything else is SQLite's own value.
    /// </summary>
    public object GetValue(int ordinal)
    {
        if (_reader.IsDBNull(ordinal))
        {
            return DBNull.Value;
        }

        return _reader.GetDataTypeName(ordinal).ToUpperInvariant() switch
        {
            "DATETIME" => _reader.GetDateTime(ordinal),
            "BIT" => _reader.GetBoolean(ordinal),
            _ => _reader.GetValue(ordinal),
        };
    }

    public void Dispose() => _reader.Dispose();
}
