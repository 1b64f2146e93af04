// Stand-in for the product's database (Mirivio.Business.App.Database), which this repository does
// not hold: one SQLite file, named in the database configuration file (BusApplication). It does
// DbMgr's work (backup, backup to text files, drop) and the business server's: it checks a user of
// the database (table Users: Login, PasswordHash = SHA-256 of the password in hex) and runs the
// business methods that the server invokes (ListTables, ReadTable).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using Mirivio.Tools.TraceInfo;

namespace Mirivio.Business.App
{
    public sealed class Database
    {
        private const string UsersTable = "Users";

        private readonly string _file;

        internal Database(string name, string file)
        {
            Name = name;
            _file = file;
        }

        /// <summary>
        /// The business methods that <see cref="Invoke"/> runs.
        /// </summary>
        public static IReadOnlyList<string> BusinessMethods { get; } = ["ListTables", "ReadTable"];

        public string Name { get; }

        /// <summary>
        /// Writes a copy of the database to the file, itself a database that can be restored.
        /// </summary>
        public void Backup(string backupFile, ProgressListener listener)
        {
            listener?.WriteMessage($"Backup {Name}");
            using var connection = Open();
            File.Delete(backupFile);
            using var backup = new SqliteConnection(ConnectionString(backupFile, SqliteOpenMode.ReadWriteCreate));
            connection.BackupDatabase(backup);
            listener?.WritePercent(100);
        }

        /// <summary>
        /// Writes each table into the zip file as {table}.txt: a line of column names, then a line per
        /// row, tab-separated, \N for null. The optional configuration file names the tables to write,
        /// one a line.
        /// </summary>
        public void BackupTxt(string zipFile, string configFile, ProgressListener listener)
        {
            listener?.WriteMessage($"Backup {Name} to text files");
            using var connection = Open();
            var tables = Tables(connection);

            if (configFile != null)
            {
                var named = File.ReadAllLines(configFile).Select(line => line.Trim()).ToHashSet();
                tables = tables.Where(named.Contains).ToList();
            }

            File.Delete(zipFile);
            using var zip = ZipFile.Open(zipFile, ZipArchiveMode.Create);

            for (var i = 0; i < tables.Count; i++)
            {
                using (var writer = new StreamWriter(zip.CreateEntry(tables[i] + ".txt").Open()))
                {
                    WriteTable(connection, tables[i], writer);
                }

                listener?.WritePercent((i + 1) * 100 / tables.Count);
            }
        }

        /// <summary>
        /// Removes the database file and the database's entry in the database configuration file.
        /// </summary>
        public void Drop(ProgressListener listener)
        {
            listener?.WriteMessage($"Drop {Name}");

            foreach (var suffix in new[] { "", "-journal", "-wal", "-shm" })
            {
                File.Delete(_file + suffix);
            }

            BusApplication.Instance.Remove(Name);
            listener?.WritePercent(100);
        }

        /// <summary>
        /// Whether the database has this user with this password.
        /// </summary>
        public bool CheckUser(string login, string password)
        {
            using var connection = Open();
            using var command = connection.CreateCommand();
            command.CommandText = $"SELECT PasswordHash FROM {UsersTable} WHERE Login = $login";
            command.Parameters.AddWithValue("$login", login ?? "");

            return command.ExecuteScalar() is string hash
                && CryptographicOperations.FixedTimeEquals(Convert.FromHexString(hash), SHA256.HashData(Encoding.UTF8.GetBytes(password ?? "")));
        }

        /// <summary>
        /// Runs a business method: ListTables gives the names of the tables, ReadTable (argument
        /// "table") the rows of one table as column-value maps. The users' table is none of them.
        /// </summary>
        public object Invoke(string method, IReadOnlyDictionary<string, string> arguments)
        {
            using var connection = Open();
            var tables = Tables(connection).Where(table => table != UsersTable).ToList();

            switch (method)
            {
                case "ListTables":
                    return tables;
                case "ReadTable":
                    string table = null;
                    if (arguments?.TryGetValue("table", out table) != true || !tables.Contains(table))
                    {
                        throw new ArgumentException($"ReadTable: no table '{table}' in database {Name}");
                    }

                    return ReadTable(connection, table);
                default:
                    throw new ArgumentException($"No business method '{method}'");
            }
        }

        private SqliteConnection Open()
        {
            if (!File.Exists(_file))
            {
                throw new FileNotFoundException($"No file {_file} of database {Name}");
            }

            var connection = new SqliteConnection(ConnectionString(_file, SqliteOpenMode.ReadWrite));
            connection.Open();
            return connection;
        }

        private static string ConnectionString(string file, SqliteOpenMode mode)
        {
            return new SqliteConnectionStringBuilder { DataSource = file, Mode = mode, Pooling = false }.ToString();
        }

        private static List<string> Tables(SqliteConnection connection)
        {
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite\\_%' ESCAPE '\\' ORDER BY name";
            using var reader = command.ExecuteReader();
            var tables = new List<string>();

            while (reader.Read())
            {
                tables.Add(reader.GetString(0));
            }

            return tables;
        }

        private static SqliteDataReader Select(SqliteConnection connection, string table)
        {
            // The table is one of Tables(): a name, not a value, so it is quoted, not a parameter.
            var command = connection.CreateCommand();
            command.CommandText = $"SELECT * FROM \"{table.Replace("\"", "\"\"")}\"";
            return command.ExecuteReader();
        }

        private static List<Dictionary<string, object>> ReadTable(SqliteConnection connection, string table)
        {
            using var reader = Select(connection, table);
            var rows = new List<Dictionary<string, object>>();

            while (reader.Read())
            {
                var row = new Dictionary<string, object>();
                for (var i = 0; i < reader.FieldCount; i++)
                {
                    row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                }

                rows.Add(row);
            }

            return rows;
        }

        private static void WriteTable(SqliteConnection connection, string table, TextWriter writer)
        {
            using var reader = Select(connection, table);
            var columns = Enumerable.Range(0, reader.FieldCount).ToList();
            writer.WriteLine(string.Join('\t', columns.Select(i => Escape(reader.GetName(i)))));

            while (reader.Read())
            {
                writer.WriteLine(string.Join('\t', columns.Select(i => reader.IsDBNull(i) ? "\\N" : Escape(Text(reader.GetValue(i))))));
            }
        }

        private static string Text(object value)
        {
            return value is byte[] bytes ? Convert.ToHexString(bytes) : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static string Escape(string text)
        {
            return text.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r");
        }
    }
}
