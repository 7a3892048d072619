/*
 * Builds the contexts that dotnet-ef uses at design time, one for SQLite and one for SQL Server,
 * so each provider keeps its own migrations. Both use fixed connection strings, a
 * SeederTenantService, no-op loggers, default connection-string settings and null for two further
 * constructor arguments.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using LorviRio.MgmtTool.Dal.Shared.Services;
using LorviRio.MgmtTool.Shared.Configuration;

namespace LorviRio.MgmtTool.Dal.Migrations;

/// <summary>
/// Contexts for dotnet-ef (migrations add), one per storage type
/// </summary>
public class SqliteDesignTimeDbContextFactory : IDesignTimeDbContextFactory<MgmtToolSqliteDbContext>
{
    /// <summary>
    /// The args from the tooling are ignored, and the context only needs to be constructed.
    /// </summary>
    public MgmtToolSqliteDbContext CreateDbContext(string[] args) =>
        new(new DbContextOptionsBuilder<MgmtToolSqliteDbContext>().UseSqlite("Data Source=design.db").Options, new SeederTenantService(),
            NullLogger<MgmtToolSqliteDbContext>.Instance, Options.Create(new ConnectionStringsConfig()), null, null, NullLoggerFactory.Instance);
}

public class SqlServerDesignTimeDbContextFactory : IDesignTimeDbContextFactory<MgmtToolSqlServerDbContext>
{
    /// <summary>
    /// This uses the same construction as the SQLite factory, but points at a local SQL Server.
    /// </summary>
    public MgmtToolSqlServerDbContext CreateDbContext(string[] args) =>
        new(new DbContextOptionsBuilder<MgmtToolSqlServerDbContext>().UseSqlServer("Server=.;Database=LorviRio").Options, new SeederTenantService(),
            NullLogger<MgmtToolSqlServerDbContext>.Instance, Options.Create(new ConnectionStringsConfig()), null, null, NullLoggerFactory.Instance);
}
