/*
 * Registers the data layer with dependency injection. The generic repository and unit of work are
 * always registered first. Then either one database context is chosen by StorageType, or, when
 * both a migration source and a default connection string are set, two contexts are registered for
 * copying data from SQLite to SQL Server. The migration branch returns early, so StorageType is
 * not read in that case. MigrationSetup also writes the static StaticStorageType, which is shared
 * by the whole process.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using LorviRio.MgmtTool.Dal.Shared.Enums;
using LorviRio.MgmtTool.Dal.Services;
using LorviRio.MgmtTool.Shared.Services;
using LorviRio.MgmtTool.Shared.Configuration;
using LorviRio.MgmtTool.Shared.Helpers;

namespace LorviRio.MgmtTool.Dal.Extensions;

public static class UnitOfWorkExtensions
{
    /// <summary>
    /// Registers all services in a unit for database access
    /// </summary>
    /// <param name="services"></param>
    /// <param name="connectionStringsConfig"></param>
    /// <param name="isDevelopment"></param>
    /// <exception cref="ArgumentException"></exception>
    public static void AddEntityFramework(this IServiceCollection services,
                                          ConnectionStringsConfig connectionStringsConfig,
                                          bool isDevelopment)
    {
        // TryAdd registers only when no registration exists yet for that service type, so an
        // earlier registration is kept.
        services.TryAddScoped(typeof(IGenericRepository<>), typeof(GenericRepository<>));
        services.TryAddTransient<IUnitOfWork, UnitOfWork>();

        // Both strings must be non-empty. A migration source without a Default string falls
        // through to the switch below.
        if (!string.IsNullOrEmpty(connectionStringsConfig.MigrationSource) && !string.IsNullOrEmpty(connectionStringsConfig.Default))
        {
            MigrationSetup(services, connectionStringsConfig, isDevelopment);
            return;
        }

        // Each branch maps MgmtToolDbContext to a provider-specific subclass, so code that asks
        // for the base type gets the configured provider.
        switch (connectionStringsConfig.StorageType)
        {
            case StorageType.Sqlite:
                services.AddDbContext<MgmtToolDbContext, MgmtToolSqliteDbContext>(options =>
                {
                    // Sensitive data logging, which puts parameter values in logs, is turned on
                    // only in development.
                    if (isDevelopment)
                    {
                        options.EnableSensitiveDataLogging();
                    }

                    options.UseSqlite(connectionStringsConfig.Default);
                });
                break;

            case StorageType.SqlServer:
                services.AddDbContext<MgmtToolDbContext, MgmtToolSqlServerDbContext>(options =>
                {
                    if (isDevelopment)
                    {
                        options.EnableSensitiveDataLogging();
                    }

                    options.UseSqlServer(connectionStringsConfig.Default);
                });
                break;
            default:
                // Any other StorageType fails here, at registration, not at the first query.
                throw new ArgumentException($"Illegal StorageType {connectionStringsConfig.StorageType}");
        }
    }

    private static void MigrationSetup(IServiceCollection services, ConnectionStringsConfig connectionStringsConfig, bool isDevelopment)
    {
        // Storage types come from the connection strings through GetStorageType, not from the
        // StorageType property.
        var sourceStorage = connectionStringsConfig.GetStorageType(connectionStringsConfig.MigrationSource);
        var targetStorage = connectionStringsConfig.GetStorageType(connectionStringsConfig.Default);

        // Example: a SQLite source with a SqlServer target passes. SqlServer to SqlServer, or
        // SQLite to SQLite, throws.
        if (sourceStorage != StorageType.Sqlite || targetStorage != StorageType.SqlServer)
        {
            throw new ArgumentException($"It is not supported to switch from '{sourceStorage}' to '{targetStorage}'. Only migration from SQLite to SQLServer is possible.");
        }

        services.AddTransient<IDataMigrationService, DataMigrationService>();

        services.AddDbContext<MgmtToolSqliteDbContext>(options =>
        {
            if (isDevelopment)
            {
                options.EnableSensitiveDataLogging();
            }

            // Only the migration source goes through ReplacePlaceholders. Default is passed
            // unchanged.
            options.UseSqlite(EnvironmentHelper.ReplacePlaceholders(connectionStringsConfig.MigrationSource));
        });

        services.AddDbContext<MgmtToolSqlServerDbContext>(options =>
        {
            if (isDevelopment)
            {
                options.EnableSensitiveDataLogging();
            }

            options.UseSqlServer(connectionStringsConfig.Default);
        });

        // After migration setup, MgmtToolDbContext resolves to the SQL Server context, which is
        // the migration target.
        services.AddScoped<MgmtToolDbContext, MgmtToolSqlServerDbContext>();

        // This static assignment changes what every reader of StaticStorageType sees, beyond this
        // service collection.
        ConnectionStringsConfig.StaticStorageType = StorageType.SqlServer;
    }
}
