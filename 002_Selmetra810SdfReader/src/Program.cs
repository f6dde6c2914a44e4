/*
 * Exports every user table of a SQL Server Compact database file to one JSON document. Main reads
 * the --database and --out arguments, copies the database to a uniquely named temporary file, and
 * passes that copy to Export. Export opens the copy, lists table names in alphabetical order and
 * streams each table through WriteTable, which uses WriteValue and WriteString to write each cell.
 * The output has the shape {"database":name,"tables":[{"name","columns","rows"}]}, with each row
 * an array in the same order as its columns array. Main maps failures to separate exit codes and
 * tries to delete the temporary copy in every case.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlServerCe;
using System.Globalization;
using System.IO;
using System.Text;

namespace Selmetra810SdfReader
{
	internal static class Program
	{
		/// <summary>
		/// Exit codes returned by Main; engine errors get 3 and any other failure gets 4.
		/// </summary>
		private const int ExitOk = 0;
		private const int ExitBadArguments = 1;
		private const int ExitFileNotFound = 2;
		private const int ExitCannotOpen = 3;
		private const int ExitFailed = 4;

		/// <summary>
		/// This database password is not a password from a human user. It is a
		/// fixed implementation detail of the downloadable Selmetra 810 software's
		/// SQL Server Compact database format, so the tool must use it unchanged.
		/// </summary>
		private const string DatabasePassword = "<database-password>";

		/// <summary>
		/// Allows SQL Server Compact to open database files at its maximum
		/// supported size (4,091 MB). Raising this limit allows the reader to
		/// open valid large databases; memory is still protected by reading rows
		/// sequentially and writing the JSON export directly to disk.
		/// </summary>
		private const int MaxDatabaseSizeMb = 4091;

		private static int Main(string[] args)
		{
			string databasePath = null;
			string outputPath = null;

			// The loop stops one short of the end so args[i + 1] is always in range. A flag given
			// as the final argument is ignored, and a repeated flag keeps its last value.
			for (int i = 0; i < args.Length - 1; i++)
			{
				if (args[i] == "--database")
				{
					databasePath = args[i + 1];
				}
				else if (args[i] == "--out")
				{
					outputPath = args[i + 1];
				}
			}

			if (String.IsNullOrEmpty(databasePath) || String.IsNullOrEmpty(outputPath))
			{
				Console.Error.WriteLine("Usage: Selmetra810SdfReader.exe --database <path.sdf> --out <path.json>");
				return ExitBadArguments;
			}

			if (!File.Exists(databasePath))
			{
				Console.Error.WriteLine("The database file could not be found: " + databasePath);
				return ExitFileNotFound;
			}

			// The engine opens a copy rather than the source file. The GUID in "N" form keeps
			// concurrent runs from picking the same name.
			string workingCopy = Path.Combine(
				Path.GetTempPath(),
				"selmetra810-" + Guid.NewGuid().ToString("N") + ".sdf");

			try
			{
				File.Copy(databasePath, workingCopy, true);
				// Clears the read-only attribute that File.Copy carries over from the source file.
				new FileInfo(workingCopy) { IsReadOnly = false }.Refresh();

				// The output file is created or truncated before the database is opened, so a
				// later failure leaves a partial or empty JSON file. UTF8Encoding(false) writes no
				// byte-order mark.
				using (StreamWriter json = new StreamWriter(outputPath, false, new UTF8Encoding(false)))
				{
					// The JSON records the source file name, not the temporary path.
					Export(workingCopy, Path.GetFileName(databasePath), json);
				}

				return ExitOk;
			}
			catch (SqlCeException error)
			{
				// Any SqlCeException maps to ExitCannotOpen, whether it is raised while opening
				// the file or later while reading rows.
				Console.Error.WriteLine(error.Message);
				return ExitCannotOpen;
			}
			catch (Exception error)
			{
				Console.Error.WriteLine(error.Message);
				return ExitFailed;
			}
			finally
			{
				TryDelete(workingCopy);
			}
		}

		private static void Export(string path, string originalName, TextWriter json)
		{
			// Temp Path sends the engine's scratch files to the user temp folder as well.
			string connectionString =
				"Data Source=" + path + ";" +
				"Password=" + DatabasePassword + ";" +
				"Max Database Size=" + MaxDatabaseSizeMb + ";" +
				"Temp Path=" + Path.GetTempPath();

			using (SqlCeConnection connection = new SqlCeConnection(connectionString))
			{
				connection.Open();

				// All table names are collected and this reader is closed before any table is
				// read.
				List<string> tables = new List<string>();
				using (SqlCeCommand command = connection.CreateCommand())
				{
					// TABLE_TYPE = 'TABLE' limits the list to user tables. The ordering keeps the
					// output order stable between runs.
					command.CommandText =
						"SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES " +
						"WHERE TABLE_TYPE = 'TABLE' ORDER BY TABLE_NAME";
					using (SqlCeDataReader reader = command.ExecuteReader())
					{
						while (reader.Read())
						{
							tables.Add(reader.GetString(0));
						}
					}
				}

				json.Write("{\"database\":");
				WriteString(json, originalName);
				json.Write(",\"tables\":[");

				for (int i = 0; i < tables.Count; i++)
				{
					if (i > 0)
					{
						json.Write(',');
					}
					WriteTable(connection, tables[i], json);
				}

				json.Write("]}");
			}
		}

		private static void WriteTable(SqlCeConnection db, string table, TextWriter json)
		{
			json.Write("{\"name\":");
			WriteString(json, table);

			using (SqlCeCommand command = db.CreateCommand())
			{
				// The name is quoted in brackets and any closing bracket inside it is doubled, so
				// a table named a]b becomes [a]]b].
				command.CommandText = "SELECT * FROM [" + table.Replace("]", "]]") + "]";
				using (SqlCeDataReader reader = command.ExecuteReader())
				{
					// Column names come from the reader's schema, so they are written even when
					// the table has no rows; rows is then [].
					json.Write(",\"columns\":[");
					for (int i = 0; i < reader.FieldCount; i++)
					{
						if (i > 0)
						{
							json.Write(',');
						}
						WriteString(json, reader.GetName(i));
					}

					json.Write("],\"rows\":[");

					bool firstRow = true;
					// Rows are written one at a time as they are read, so memory does not grow
					// with table size.
					while (reader.Read())
					{
						if (!firstRow)
						{
							json.Write(',');
						}
						firstRow = false;

						json.Write('[');
						for (int i = 0; i < reader.FieldCount; i++)
						{
							if (i > 0)
							{
								json.Write(',');
							}
							WriteValue(json, reader.GetValue(i));
						}
						json.Write(']');
					}

					json.Write("]}");
				}
			}
		}

		private static void WriteValue(TextWriter json, object value)
		{
			// Null and DBNull both become JSON null.
			if (value == null || value == DBNull.Value)
			{
				json.Write("null");
				return;
			}

			byte[] bytes = value as byte[];
			if (bytes != null)
			{
				// Binary values become lowercase hex strings with two digits per byte; bytes 0x0A
				// 0xFF give "0aff".
				StringBuilder hex = new StringBuilder(bytes.Length * 2);
				foreach (byte b in bytes)
				{
					hex.Append(b.ToString("x2", CultureInfo.InvariantCulture));
				}
				WriteString(json, hex.ToString());
				return;
			}

			if (value is bool)
			{
				json.Write((bool)value ? "true" : "false");
				return;
			}

			if (value is DateTime)
			{
				// Written to millisecond precision with no offset, so the value's DateTimeKind is
				// not recorded.
				WriteString(json, ((DateTime)value).ToString(
					"yyyy-MM-ddTHH:mm:ss.fff",
					CultureInfo.InvariantCulture));
				return;
			}

			if (value is byte || value is short || value is int || value is long ||
				value is float || value is double || value is decimal)
			{
				// Doubles use the round-trip "R" format so parsing gives back the same value.
				// Other numbers use the invariant culture so the decimal separator is always a
				// dot.
				string text = value is double
					 ? ((double)value).ToString("R", CultureInfo.InvariantCulture)
					 : Convert.ToString(value, CultureInfo.InvariantCulture);
				// JSON has no literal for NaN or infinities, so these are written as strings.
				if (text == "NaN" || text == "Infinity" || text == "-Infinity")
				{
					WriteString(json, text);
				}
				else
				{
					json.Write(text);
				}
				return;
			}

			// Any other type is converted with the invariant culture and written as a JSON string.
			WriteString(json, Convert.ToString(value, CultureInfo.InvariantCulture));
		}

		private static void WriteString(TextWriter json, string value)
		{
			json.Write('"');
			foreach (char c in value)
			{
				switch (c)
				{
					case '"': json.Write("\\\""); break;
					case '\\': json.Write("\\\\"); break;
					case '\b': json.Write("\\b"); break;
					case '\f': json.Write("\\f"); break;
					case '\n': json.Write("\\n"); break;
					case '\r': json.Write("\\r"); break;
					case '\t': json.Write("\\t"); break;
					default:
						if (c < 0x20)
						{
							json.Write("\\u" + ((int)c).ToString("x4", CultureInfo.InvariantCulture));
						}
						else
						{
							json.Write(c);
						}
						break;
				}
			}
			json.Write('"');
		}

		/// <summary>
		/// Only IOException is swallowed; any other exception type raised here propagates out of
		/// Main's finally block.
		/// </summary>
		private static void TryDelete(string path)
		{
			try
			{
				if (File.Exists(path))
				{
					File.Delete(path);
				}
			}
			catch (IOException)
			{
				// The operating system may still hold a handle briefly on some
				// systems. Failing to remove the temporary copy must not hide a
				// successful extraction result.
			}
		}
	}
}
