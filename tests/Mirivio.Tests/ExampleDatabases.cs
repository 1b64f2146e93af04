/*
 * Creates a temporary folder with a JSON configuration file that maps each given name to
 * "<name>.sqlite", and builds each of those SQLite files with Users, Customers and Invoices
 * tables. Tests use User, Password and CustomerNames to know what the data holds, and DatabaseFile
 * and PathOf to place or find files in the same folder. Dispose deletes the whole folder
 * recursively.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Mirivio.Tests;

/// <summary>
/// A folder with a database configuration file that names SQLite databases made for the test, each
/// with a user and two tables.
/// </summary>
internal sealed class ExampleDatabases : IDisposable
{
    internal const string User = "demo";
    internal const string Password = "secret";
    /// <summary>
    /// These are inserted with Ids 1, 2 and 3 in this order, and the second customer gets a NULL
    /// City.
    /// </summary>
    internal static readonly string[] CustomerNames = ["Kowalski", "Nowak", "Zielińska"];

    internal ExampleDatabases(params string[] names)
    {
        Folder = Directory.CreateTempSubdirectory("mirivio-tests-").FullName;
        ConfigFile = Path.Combine(Folder, "databases.json");
        // The values are relative file names, for example "exampleDb" maps to "exampleDb.sqlite";
        // DatabaseFile builds the matching full path.
        File.WriteAllText(ConfigFile, JsonSerializer.Serialize(names.ToDictionary(name => name, name => name + ".sqlite")));

        foreach (var name in names)
        {
            // Opening the connection creates the file. Pooling=False makes disposal really close
            // it, so Dispose can delete the folder.
            using var connection = new SqliteConnection($"Data Source={DatabaseFile(name)};Pooling=False");
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = """
                CREATE TABLE Users (Login TEXT PRIMARY KEY, PasswordHash TEXT NOT NULL);
                INSERT INTO Users VALUES ($user, $hash);
                CREATE TABLE Customers (Id INTEGER PRIMARY KEY, Name TEXT NOT NULL, City TEXT);
                INSERT INTO Customers VALUES (1, $c1, 'Kraków'), (2, $c2, NULL), (3, $c3, 'Gdańsk');
                CREATE TABLE Invoices (Id INTEGER PRIMARY KEY, CustomerId INTEGER, Amount REAL);
                INSERT INTO Invoices VALUES (1, 1, 12.5);
                """;
            command.Parameters.AddWithValue("$user", User);
            // The stored hash is the uppercase hex text of SHA-256 over the UTF-8 bytes of
            // Password.
            command.Parameters.AddWithValue("$hash", Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Password))));
            for (var i = 0; i < CustomerNames.Length; i++)
            {
                // This binds $c1, $c2 and $c3, which are the three placeholders the SQL above
                // expects.
                command.Parameters.AddWithValue($"$c{i + 1}", CustomerNames[i]);
            }

            // One ExecuteNonQuery runs every statement of the batch in order.
            command.ExecuteNonQuery();
        }
    }

    internal string Folder { get; }

    internal string ConfigFile { get; }

    internal string DatabaseFile(string name) => Path.Combine(Folder, name + ".sqlite");

    /// <summary>
    /// Builds a path in the folder whether or not the file exists yet, so callers can use it for
    /// output files.
    /// </summary>
    internal string PathOf(string file) => Path.Combine(Folder, file);

    public void Dispose() => Directory.Delete(Folder, true);
}
