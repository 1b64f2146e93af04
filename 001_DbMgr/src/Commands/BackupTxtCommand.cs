/*
 * Writes one database out as text files under the given path, passing the optional config file
 * name on to the database.
 */
using Mirivio.Business.App;

namespace DbMgr.Commands;

internal sealed class BackupTxtCommand : DbCommand<BackupTxtSettings>
{
    protected override string Step(BackupTxtSettings settings)
    {
        return $"Backup of {settings.DatabaseName} to text files in {settings.BackupFileName}";
    }

    protected override void Run(Database database, BackupTxtSettings settings, Infrastructure.ProgressListener? listener)
    {
        // Any exception thrown here is printed by the DbCommand base, which then returns exit code
        // 1.
        database.BackupTxt(settings.BackupFileName!, settings.ConfigFileName, listener);
    }
}
