using Microsoft.EntityFrameworkCore;
using LorviRio.MgmtTool.Dal.Interfaces;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Dal.Extensions;

public static class TenancyModelBuilderExtensions
{
    /// <summary>
    /// Single throws during type initialization unless exactly one non-public static generic method
    /// has this name.
    /// </summary>
    private static readonly System.Reflection.MethodInfo AddGlobalQueryForTenantMethodInfo =
        typeof(TenancyModelBuilderExtensions).GetMethods(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
            .Single(t => t.IsGenericMethod && t.Name == nameof(AddGlobalQueryForTenant));

    /// <summary>
    /// HasQueryFilter replaces any earlier filter on the same entity; with the filter on, an empty
    /// TenantIds returns no rows.
    /// </summary>
    private static void AddGlobalQueryForTenant<T>(ModelBuilder builder, MgmtToolDbContext context) where T : class, ITenantEntity
    {
        // reads the tenants of the context that runs the query (the model with this filter is cached across contexts)
        builder.Entity<T>().HasQueryFilter(item => !context.ApplyTenantFilter || context.TenantIds.Contains(item.TenantId));
    }
    /// <summary>
    /// Adds a global query filter to a <see cref="ModelBuilder"/> that ensures
    /// all queries for entities implementing <see cref="ITenantEntity"/> only return entities whose <see cref="ITenantEntity.TenantId"/>
    /// is one of the tenant ids of the given context, unless tenant filtering is disabled.
    /// </summary>
    /// <param name="modelBuilder">The entity builder to add the filters to</param>
    /// <param name="context">The context providing the tenant ids and whether the filter is applied</param>
    public static void AddGlobalQueryFilters(this ModelBuilder modelBuilder, MgmtToolDbContext context)
    {
        foreach (var entityType in modelBuilder.Model.GetEntityTypes())
        {
            var type = entityType.ClrType;
            // EF Core accepts query filters only on root entity types, so tenant entities must not
            // be derived types in a mapped hierarchy.
            if (typeof(ITenantEntity).IsAssignableFrom(type))
            {
                AddGlobalQueryForTenantMethodInfo.MakeGenericMethod(type).Invoke(null, [modelBuilder, context]);
            }
        }
    }


    public const string TenantPropertyName = "TenantId";
}
