namespace Mirivio.Types
{
    /// <summary>
    /// The context a call to the business server runs in: the database it works on. It travels to
    /// the server in the request header named by <see cref="DatabaseHeader"/>.
    /// </summary>
    public sealed class ContextInfo
    {
        public const string DatabaseHeader = "X-Mirivio-Database";

        /// <summary>
        /// The claim of an application token that names the database it was given for.
        /// </summary>
        public const string DatabaseClaim = "db";

        private ContextInfo(string database)
        {
            Database = database;
        }

        /// <summary>
        /// Database name in the database configuration file.
        /// </summary>
        public string Database { get; }

        public static ContextInfo DB(string dbName)
        {
            return new ContextInfo(dbName);
        }
    }
}
