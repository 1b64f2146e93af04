namespace DbMgr.Commands;

/// <summary>
/// Settings of the commands that register a database in the database configuration file (create).
/// </summary>
internal class RegisterDbSettings : DbSettings
{
}
