/*
 * Drops the named database through the shared DbCommand flow, which logs the step and turns any
 * exception into exit code 1.
 */
using Mirivio.Business.App;

namespace DbMgr.Commands;

internal sealed class DropCommand : DbCommand<DbSettings>
{
    protected override string Step(DbSettings settings)
    {
        return $"Drop of {settings.DatabaseName}";
    }

    protected override void Run(Database database, DbSettings settings, Infrastructure.ProgressListener? listener)
    {
        database.Drop(listener);
    }
}
