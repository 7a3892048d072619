/*
 * Subclass of MgmtToolDbContext that adds no members and hands every dependency unchanged to the
 * base constructor; because its options are typed to this class, it can be configured and
 * registered as a context type of its own.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using LorviRio.MgmtTool.Dal.Interfaces;
using LorviRio.MgmtTool.Dal.Shared.Interfaces;
using LorviRio.MgmtTool.Shared.Configuration;

namespace LorviRio.MgmtTool.Dal;

public class MgmtToolSqliteDbContext : MgmtToolDbContext
{
    public MgmtToolSqliteDbContext(DbContextOptions<MgmtToolSqliteDbContext> options, ITenantService tenantService,
        ILogger<MgmtToolSqliteDbContext> logger, IOptions<ConnectionStringsConfig> connectionStringConfig,
        IEntityChangedBroker entityChangedBroker, IOptionsSnapshot<DeviceManagementConfig> deviceManagementConfig, ILoggerFactory loggerFactory)
        : base(options, tenantService, logger, connectionStringConfig, entityChangedBroker, deviceManagementConfig, loggerFactory)
    {
    }
}
