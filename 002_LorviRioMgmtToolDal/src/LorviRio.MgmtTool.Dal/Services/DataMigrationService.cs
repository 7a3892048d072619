/*
 * Copies every row of the SQLite context into the SQL Server context. Migrate first brings both
 * schemas up to date, switches off the target's changed-event flag and opens the target
 * connection, so that all copies run on that one connection. It then picks entity types one at a
 * time, principals before dependents, and runs the generic Copy for each through reflection. Copy
 * reads a whole table untracked, adds it to the target, saves it and clears the tracker before the
 * next type.
 */
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.Extensions.Logging;
using LorviRio.MgmtTool.Shared.Services;

namespace LorviRio.MgmtTool.Dal.Services;

/// <summary>
/// Copies all data of the SQLite database (MigrationSource) into the SQL Server database (Default)
/// </summary>
public class DataMigrationService : IDataMigrationService
{
    /// <summary>
    /// Resolved once. Copy is private and generic, hence the NonPublic|Instance flags and the later
    /// MakeGenericMethod.
    /// </summary>
    private static readonly MethodInfo CopyMethod = typeof(DataMigrationService).GetMethod(nameof(Copy), BindingFlags.NonPublic | BindingFlags.Instance)!;

    private readonly MgmtToolSqliteDbContext _source;
    private readonly MgmtToolSqlServerDbContext _target;
    private readonly ILogger<DataMigrationService> _logger;

    public DataMigrationService(MgmtToolSqliteDbContext source, MgmtToolSqlServerDbContext target, ILogger<DataMigrationService> logger)
    {
        _source = source;
        _target = target;
        _logger = logger;
    }

    public void Migrate()
    {
        _source.Database.Migrate();
        _target.Database.Migrate();
        _target.IsChangedEventEnabled = false;
        _target.Database.OpenConnection();

        // Owned types and table-split dependents are skipped, because Copy loads them together
        // with the entity that shares their table.
        var pending = _target.Model.GetEntityTypes().Where(t => !t.IsOwned() && !IsTableSplitDependent(t)).ToList();
        var copied = new HashSet<IEntityType>();
        // Each pass copies one type and removes it, so the loop runs once per type.
        // Self-references and table-split principals don't hold a type back. When no type is
        // ready, for example in a foreign-key cycle, the first pending one is copied anyway.
        while (pending.Count > 0)
        {
            // principals first
            var next = pending.FirstOrDefault(t => t.GetForeignKeys().All(fk => fk.PrincipalEntityType == t || copied.Contains(fk.PrincipalEntityType) || IsTableSplitDependent(fk.PrincipalEntityType)))
                ?? pending[0];
            // Set<T> needs the CLR type as a generic argument, so Copy is closed over next.ClrType
            // at run time.
            CopyMethod.MakeGenericMethod(next.ClrType).Invoke(this, [next]);
            copied.Add(next);
            pending.Remove(next);
        }
    }

    /// <summary>
    /// A type is a dependent when another type in the same table navigates to it. For example, if A
    /// and B both map to table X and A has a navigation to B, then B is the dependent.
    /// </summary>
    private bool IsTableSplitDependent(IEntityType type)
        => _target.Model.GetEntityTypes().Any(o => o != type && o.GetTableName() == type.GetTableName() && o.GetNavigations().Any(n => n.TargetEntityType == type));

    private void Copy<T>(IEntityType entityType) where T : class
    {
        // Global query filters are switched off, so rows they would hide are copied too.
        IQueryable<T> query = _source.Set<T>().IgnoreQueryFilters().AsNoTracking();
        // Navigations into the same table are included, so dependents skipped by Migrate arrive
        // with their owner.
        foreach (var navigation in entityType.GetNavigations().Where(n => n.TargetEntityType.GetTableName() == entityType.GetTableName()))
        {
            query = query.Include(navigation.Name);
        }

        var rows = query.ToList();
        _logger.LogInformation("Data migration: {count} rows of {table}", rows.Count, entityType.GetTableName());
        if (rows.Count == 0)
        {
            return;
        }

        _target.Set<T>().AddRange(rows);
        // Keys generated on add take the identity-insert save, because the rows already carry
        // their source key values.
        if (entityType.FindPrimaryKey()!.Properties.Any(p => p.ValueGenerated == ValueGenerated.OnAdd))
        {
            _target.SaveChangesWithIdentityInsert<T>();
        }
        else
        {
            _target.SaveChanges();
        }
        // Drops the saved rows from the tracker, so tracked entities don't pile up across types.
        _target.ChangeTracker.Clear();
    }
}
