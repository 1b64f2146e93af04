/*
 * Backs up one database to a single file; the DbCommand base finds it by name and logs this step's
 * text before and after Run.
 */
using Mirivio.Business.App;

namespace DbMgr.Commands;

internal sealed class BackupCommand : DbCommand<BackupSettings>
{
    protected override string Step(BackupSettings settings)
    {
        return $"Backup of {settings.DatabaseName} to {settings.BackupFileName}";
    }

    protected override void Run(Database database, BackupSettings settings, Infrastructure.ProgressListener? listener)
    {
        // listener is null unless --progress was given.
        database.Backup(settings.BackupFileName!, listener);
    }
}
