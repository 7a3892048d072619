using Microsoft.EntityFrameworkCore;

namespace LorviRio.MgmtTool.Dal.Helpers;

public static class MigrationHelper
{
    /// <summary>
    /// Applied migrations (newest first) and pending migrations of the context's database
    /// </summary>
    public static void GetMigrationInfo(MgmtToolDbContext context, out List<string> appliedMigrations, out List<string> pendingMigrations)
    {
        appliedMigrations = context.Database.GetAppliedMigrations().Reverse().ToList();
        pendingMigrations = context.Database.GetPendingMigrations().ToList();
    }
}
