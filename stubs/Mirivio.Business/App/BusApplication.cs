// Stand-in for the product's business application (Mirivio.Business.App.BusApplication), which this
// repository does not hold. It reads the database configuration file, a JSON object that names each
// database and its SQLite file (a path relative to the configuration file):
//     { "exampleDb": "exampleDb.sqlite" }
// The file is databases.json in the working directory, or the file that the environment variable
// MIRIVIO_DATABASES names. It is read at each look-up, so that a drop shows at once.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Mirivio.Business.App
{
    public sealed class BusApplication
    {
        private BusApplication()
        {
        }

        public static BusApplication Instance { get; } = new BusApplication();

        internal static string ConfigurationFile
            => Path.GetFullPath(Environment.GetEnvironmentVariable("MIRIVIO_DATABASES") ?? "databases.json");

        /// <summary>
        /// The database of that name in the database configuration file.
        /// </summary>
        public Database this[string name]
        {
            get
            {
                var file = ConfigurationFile;
                if (name == null || !Read(file).TryGetValue(name, out var databaseFile))
                {
                    throw new ArgumentException($"Database '{name}' is not in the database configuration file {file}");
                }

                return new Database(name, Path.GetFullPath(databaseFile, Path.GetDirectoryName(file)));
            }
        }

        internal void Remove(string name)
        {
            var file = ConfigurationFile;
            var databases = Read(file);
            databases.Remove(name);
            File.WriteAllText(file, JsonSerializer.Serialize(databases, new JsonSerializerOptions { WriteIndented = true }));
        }

        private static Dictionary<string, string> Read(string file)
        {
            if (!File.Exists(file))
            {
                throw new FileNotFoundException($"No database configuration file {file}");
            }

            return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file));
        }
    }
}
