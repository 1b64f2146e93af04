/*
 * Runs the DbMgr command-line program in the same process through Program.Main, then checks its
 * exit code, its console text and the files it leaves behind. Each test gets a fresh
 * ExampleDatabases folder with one database, exampleDb, whose configuration file is set in
 * MIRIVIO_DATABASES before Main runs. Spectre.Console output goes into a StringWriter with no ANSI
 * codes, colour or interaction, so assertions can match plain text. Dispose clears the variable
 * and deletes the folder.
 */
using System.IO.Compression;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Spectre.Console;

namespace Mirivio.Tests;

/// <summary>
/// DbMgr run through its Program's command app, on databases named in a configuration file of the
/// test's own (MIRIVIO_DATABASES).
/// </summary>
public sealed class DbMgrTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance of the class for each test, so every test starts from an
    /// untouched database in its own temporary folder.
    /// </summary>
    private readonly ExampleDatabases _databases = new("exampleDb");
    private readonly StringWriter _output = new();

    public DbMgrTests()
    {
        // This must be set before any Main call so that the database name given on the command
        // line is looked up in this test's configuration file.
        Environment.SetEnvironmentVariable("MIRIVIO_DATABASES", _databases.ConfigFile);
        AnsiConsole.Console = AnsiConsole.Create(new AnsiConsoleSettings
        {
            Ansi = AnsiSupport.No,
            ColorSystem = ColorSystemSupport.NoColors,
            Interactive = InteractionSupport.No,
            Out = new AnsiConsoleOutput(_output)
        });
        // A wide profile stops long lines from wrapping, such as the backup log line with its full
        // temporary path, so the Contains check can match them.
        AnsiConsole.Console.Profile.Width = 1000;
    }

    public void Dispose()
    {
        // The variable is process-wide, so it is cleared before the folder it points to is
        // deleted.
        Environment.SetEnvironmentVariable("MIRIVIO_DATABASES", null);
        _databases.Dispose();
    }

    [Fact]
    public void Backup_WritesACopyOfTheDatabase()
    {
        var backup = _databases.PathOf("exampleDb.bac");

        Assert.Equal(0, DbMgr.Program.Main(["backup", "exampleDb", backup, "--progress"]));

        Assert.Contains($"Log: Backup of exampleDb to {backup}", _output.ToString());
        // Pooling=False releases the file when the connection is disposed, so Dispose can delete
        // the folder. Mode=ReadOnly opens the backup without changing it.
        using var connection = new SqliteConnection($"Data Source={backup};Mode=ReadOnly;Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT Name FROM Customers ORDER BY Id";
        using var reader = command.ExecuteReader();
        var names = new List<string>();
        while (reader.Read())
        {
            names.Add(reader.GetString(0));
        }

        // Ordered by Id, the names come back in the order ExampleDatabases inserted them, so this
        // shows the copy holds the original rows.
        Assert.Equal(ExampleDatabases.CustomerNames, names);
    }

    [Fact]
    public void BackupTxt_WritesEachTableAsTextIntoTheZip()
    {
        var zipFile = _databases.PathOf("exampleDb.zip");

        Assert.Equal(0, DbMgr.Program.Main(["backuptxt", "exampleDb", zipFile]));

        using var zip = ZipFile.OpenRead(zipFile);
        // Order() sorts the entry names, so the check does not depend on the order in which the
        // zip was written; all three tables are expected, Users included.
        Assert.Equal(["Customers.txt", "Invoices.txt", "Users.txt"], zip.Entries.Select(entry => entry.FullName).Order());
        using var reader = new StreamReader(zip.GetEntry("Customers.txt")!.Open());
        // Each table becomes tab-separated text with a header row; Nowak's NULL City is written as
        // \N. Line endings are normalised to "\n" so the comparison does not depend on the
        // platform.
        Assert.Equal("Id\tName\tCity\n1\tKowalski\tKraków\n2\tNowak\t\\N\n3\tZielińska\tGdańsk\n", reader.ReadToEnd().ReplaceLineEndings("\n"));
    }

    [Fact]
    public void BackupTxt_KeepsToTheTablesOfTheConfigFile()
    {
        var zipFile = _databases.PathOf("part.zip");
        var config = _databases.PathOf("tables.txt");
        // The table list has one table name per line.
        File.WriteAllLines(config, ["Invoices"]);

        Assert.Equal(0, DbMgr.Program.Main(["backuptxt", "exampleDb", zipFile, config]));

        using var zip = ZipFile.OpenRead(zipFile);
        // With only Invoices listed, that is the zip's single entry.
        Assert.Equal(["Invoices.txt"], zip.Entries.Select(entry => entry.FullName));
    }

    [Fact]
    public void Drop_RemovesTheDatabaseAndItsEntry()
    {
        Assert.Equal(0, DbMgr.Program.Main(["drop", "exampleDb"]));

        Assert.False(File.Exists(_databases.DatabaseFile("exampleDb")));
        // The configuration file is a JSON object mapping database names to file names, in the
        // shape ExampleDatabases writes it.
        var entries = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_databases.ConfigFile))!;
        Assert.DoesNotContain("exampleDb", entries.Keys);
    }

    [Fact]
    public void UnknownDatabase_PrintsAnErrorAndExitsNonZero()
    {
        var backup = _databases.PathOf("other.bac");

        Assert.NotEqual(0, DbMgr.Program.Main(["backup", "otherDb", backup]));

        // StartsWith requires the error to be the first thing printed.
        Assert.StartsWith("Error: Database 'otherDb' is not in the database configuration file", _output.ToString());
        // A failed lookup must not leave a partial backup file behind.
        Assert.False(File.Exists(backup));
    }
}
