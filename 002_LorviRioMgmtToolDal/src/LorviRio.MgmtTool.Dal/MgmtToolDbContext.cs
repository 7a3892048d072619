/*
 * Maps the management tool's entities onto an ASP.NET Core Identity database with Guid keys and
 * adds bookkeeping to every save. Each save first stamps audit timestamps, fills missing tenant
 * ids on new rows and renews concurrency tokens. It then snapshots which devices, device metas,
 * registrations, tags and tenants changed, runs the base save, and only afterwards hands the
 * snapshot to the entity-changed broker. The snapshot must be taken before the base save, because
 * EF Core marks saved entries Unchanged and detaches deleted ones, which would leave nothing to
 * report. The tenant list and the tenant-filter flag are fixed when the context is constructed.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Extensions;
using LorviRio.MgmtTool.Dal.Interfaces;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Dal.Shared.Interfaces;
using LorviRio.MgmtTool.Shared.Configuration;
using LorviRio.MgmtTool.Shared.Const;

namespace LorviRio.MgmtTool.Dal;

public class MgmtToolDbContext:IdentityDbContext<ApplicationUser,ApplicationRole,Guid>
{
    private readonly ILogger<MgmtToolDbContext> _logger;
    protected readonly string ConnectionString;
    protected readonly IEntityChangedBroker _entityChangedBroker;
    protected readonly ILoggerFactory _loggerFactory;

    /// <summary>
    /// Copied from the tenant service at construction, so it does not follow later tenant changes.
    /// Its first element is the default tenant for new rows.
    /// </summary>
    public List<int> TenantIds { get; }
    public bool ApplyTenantFilter { get; }

    #region DbSets
    public DbSet<AdminMessage> AdminMessages { get; set; }
    public DbSet<AdminMessageTag> AdminMessageTags { get; set; }
    public DbSet<Device> Devices { get; set; }
    public DbSet<DeviceRegistration> DeviceRegistrations { get; set; }
    public DbSet<DeviceType> DeviceTypes { get; set; }
    public DbSet<Job> Jobs { get; set; }
    public DbSet<Tenant> Tenants { get; set; }
    public DbSet<Tag> Tags { get; set; }
    public DbSet<DeviceMeta> DeviceMeta { get; set; }
    public DbSet<DeviceMetaTag> DeviceMetaTag { get; set; }
    public DbSet<SettingsTemplate> SettingsTemplates { get; set; }
    public DbSet<DeviceSetting> DeviceSettings { get; set; }
    public DbSet<DeviceSettingsGroup> DeviceSettingsGroups { get; set; }
    public DbSet<ScheduledTask> ScheduledTasks { get; set; }
    public DbSet<ScheduledTaskTag> ScheduledTaskTags { get; set; }
    public DbSet<EventLog> EventLogs { get; set; }
    public DbSet<EventLogDevice> EventLogDevices { get; set; }
    public DbSet<DeviceSettingsGroupDeviceType> DeviceSettingsGroupDeviceTypes { get; set; }
    public DbSet<TableSetting> TableSettings { get; set; }
    public DbSet<TableFilter> TableFilters { get; set; }
    public DbSet<TableSettingUser> TableSettingUsers { get; set; }
    public DbSet<ApplicationRoleTenant> ApplicationRoleTenants { get; set; }
    public DbSet<ApplicationLicense> ApplicationLicenses { get; set; }

    #endregion

    /// <summary>
    /// Callers can set this to false to skip collecting and publishing the change event for one
    /// save. Both save methods set it back to true after the base save succeeds.
    /// </summary>
    public bool IsChangedEventEnabled = true;
    /// <summary>
    /// Acts as the accumulator that GetCacheUpdateEvent fills. Tags, Tenants, Metas and
    /// Registrations are overwritten there, but Devices is appended to, so entries a caller adds
    /// beforehand are kept. Replaced with a fresh instance after each completed save.
    /// </summary>
    public EntityChangedModel CacheUpdateEvent { get; set; } = new EntityChangedModel();

    public MgmtToolDbContext(DbContextOptions<MgmtToolSqliteDbContext> options, ITenantService tenantService,
        ILogger<MgmtToolSqliteDbContext> logger, IOptions<ConnectionStringsConfig> connectionStringConfig,
        IEntityChangedBroker entityChangedBroker, IOptionsSnapshot<DeviceManagementConfig> deviceManagementConfig, ILoggerFactory loggerFactory) : base(options)
    {
        // Sorting makes TenantIds[0], the default tenant for new rows, the smallest id. For
        // tenants 7 and 3 the default is 3.
        TenantIds = tenantService.Tenants.Select(t => t.TenantId).Order().ToList();
        ApplyTenantFilter = tenantService.ApplyTenantFilter;

        ConnectionString = connectionStringConfig.Value.Default;
        _logger = logger;
        _entityChangedBroker = entityChangedBroker;
        _loggerFactory = loggerFactory;
    }
    public MgmtToolDbContext(DbContextOptions<MgmtToolSqlServerDbContext> options, ITenantService tenantService,
        ILogger<MgmtToolSqlServerDbContext> logger, IOptions<ConnectionStringsConfig> connectionStringConfig,
        IEntityChangedBroker entityChangedBroker, IOptionsSnapshot<DeviceManagementConfig> deviceManagementConfig, ILoggerFactory loggerFactory) : base(options)
    {
        // No sort here, so TenantIds[0] is whichever tenant the service lists first.
        TenantIds = tenantService.Tenants.Select(t => t.TenantId).ToList();
        ApplyTenantFilter = tenantService.ApplyTenantFilter;
        ConnectionString = connectionStringConfig.Value.Default;
        _logger = logger;
        _entityChangedBroker = entityChangedBroker;
        _loggerFactory = loggerFactory;
    }

    protected override void OnModelCreating(ModelBuilder builder)
    {
        // SettingsTemplateContent and SettingsTemplate share the SettingsTemplates table through a
        // one-to-one link on Id. Marking Content as required makes every template row carry its
        // content.
        builder.Entity<SettingsTemplateContent>(dob => { dob.ToTable("SettingsTemplates"); });

        builder.Entity<SettingsTemplate>(ob =>
        {
            ob.ToTable("SettingsTemplates");
            ob.HasOne(o => o.Content).WithOne()
                .HasForeignKey<SettingsTemplateContent>(o => o.Id);
            ob.Navigation(o => o.Content).IsRequired();
        });

        // Join entity for the many-to-many link between device metas and tags. The composite key
        // prevents the same pair from being stored twice.
        builder.Entity<DeviceMetaTag>()
            .HasKey(bc => new { bc.DeviceMetaId, bc.TagId });

        builder.Entity<DeviceMetaTag>()
           .HasOne(bc => bc.DeviceMeta)
           .WithMany(b => b.DeviceMetaTags)
           .HasForeignKey(bc => bc.DeviceMetaId);
        builder.Entity<DeviceMetaTag>()
            .HasOne(bc => bc.Tag)
            .WithMany(c => c.DeviceMetaTags)
            .HasForeignKey(bc => bc.TagId);
        builder.Entity<DeviceMetaTag>().ToTable("DeviceMetaTag");

        builder.Entity<Tenant>().HasIndex(x => x.Name).IsUnique();
        builder.Entity<Device>().HasIndex(x => x.SerialNumber).IsUnique();
        builder.Entity<Device>().Property(x => x.Content).HasMaxLength(1024);
        builder.Entity<DeviceMeta>().HasIndex(x => x.SerialNumber).IsUnique();

        // Device and DeviceRegistration join DeviceMeta on SerialNumber, an alternate key, rather
        // than on Id. A device's serial must therefore exist as a DeviceMeta serial.
        builder.Entity<Device>().HasOne(x => x.DeviceMeta)
            .WithOne(dm => dm.Device).HasForeignKey<Device>(dm => dm.SerialNumber)
            .HasPrincipalKey<DeviceMeta>(dm => dm.SerialNumber);

        builder.Entity<DeviceRegistration>().HasOne(x => x.DeviceMeta)
            .WithOne(dm => dm.DeviceRegistration).HasForeignKey<DeviceRegistration>(dm => dm.SerialNumber)
            .HasPrincipalKey<DeviceMeta>(dm => dm.SerialNumber);
        builder.Entity<DeviceRegistration>().HasIndex(x => x.MacAddress).IsUnique();

        builder.Entity<Tag>().HasIndex(x => x.Name).IsUnique();

        builder.Entity<DeviceType>().HasIndex(x => x.Type).IsUnique();

        // A setting key is unique only within its group, so the same key can appear in different
        // groups.
        builder.Entity<DeviceSetting>().HasIndex(x => new {x.Key, x.GroupId }).IsUnique();

        builder.Entity<DeviceSettingsGroup>().HasIndex(x => x.Type).IsUnique();

        builder.Entity<DeviceSettingsGroupDeviceType>()
            .HasKey(x => new {x.GroupId, x.TypeId});

        builder.Entity<DeviceSettingsGroupDeviceType>()
            .HasOne(x => x.Group)
            .WithMany(x => x.SupportedDeviceTypes).HasForeignKey(x => x.GroupId);

        builder.Entity<DeviceSettingsGroupDeviceType>()
            .HasOne(x => x.Type)
            .WithMany(x => x.SupportedDeviceSettingsGroups).HasForeignKey(x => x.TypeId);

        builder.Entity<ScheduledTaskTag>()
            .HasKey(tt => new { tt.ScheduledTaskId, tt.TagId });

        builder.Entity<ScheduledTaskTag>()
           .HasOne(tt => tt.ScheduledTask)
           .WithMany(tt => tt.ScheduledTaskTags)
           .HasForeignKey(tt => tt.ScheduledTaskId);
        builder.Entity<ScheduledTaskTag>()
            .HasOne(tt => tt.Tag)
            .WithMany(tt => tt.ScheduledTaskTags)
            .HasForeignKey(tt => tt.TagId);

        builder.Entity<AdminMessageTag>()
            .HasKey(tt => new { tt.AdminMessageId, tt.TagId });

        builder.Entity<AdminMessageTag>()
            .HasOne(tt => tt.AdminMessage)
            .WithMany(tt => tt.AdminMessageTags)
            .HasForeignKey(tt => tt.AdminMessageId);
        builder.Entity<AdminMessageTag>()
            .HasOne(tt => tt.Tag)
            .WithMany(tt => tt.AdminMessageTags)
            .HasForeignKey(tt => tt.TagId);

        builder.Entity<EventLog>().HasIndex(el => el.ExecutionDate);
        builder.Entity<EventLog>().Property(el => el.CorrelationId).HasMaxLength(50);

        builder.Entity<EventLogDevice>().HasIndex(eld => eld.TenantId);
        builder.Entity<EventLogDevice>().HasIndex(eld => eld.SerialNumber);
        builder.Entity<EventLogDevice>().Property(eld => eld.SerialNumber).HasMaxLength(10);
        builder.Entity<EventLogDevice>().HasOne(eld => eld.EventLog)
            .WithMany(eld => eld.DeviceLogs)
            .HasForeignKey(el => el.EventLogId);

        builder.Entity<TableSetting>().HasIndex(ts => ts.TableKey).IsUnique();

        builder.Entity<TableSettingUser>().HasKey(tsu => new { tsu.ApplicationUserId, tsu.TableSettingId });

        // When a user is deleted, the user's table filters stay with a null ApplicationUserId.
        builder.Entity<TableFilter>().HasOne(f => f.ApplicationUser).WithMany().OnDelete(DeleteBehavior.SetNull);

        // Links roles to tenants. Deleting either a role or a tenant deletes its link rows.
        builder.Entity<ApplicationRoleTenant>().ToTable("AspNetRoleTenants");
        builder.Entity<ApplicationRoleTenant>().HasKey(aut => new { aut.ApplicationRoleId, aut.TenantId});
        builder.Entity<ApplicationRoleTenant>().HasOne(ut => ut.ApplicationRole)
            .WithMany(u => u.ApplicationRoleTenants)
            .HasForeignKey(ut => ut.ApplicationRoleId)
            .OnDelete(DeleteBehavior.Cascade);
        builder.Entity<ApplicationRoleTenant>().HasOne(ut => ut.Tenant)
            .WithMany(t => t.ApplicationRoleTenants)
            .HasForeignKey(aut => aut.TenantId)
            .OnDelete(DeleteBehavior.Cascade);

        // On SQLite, Guid keys are stored as 16-byte blobs. The nullable TableFilter user id maps
        // null to null in both directions.
        if (Database.IsSqlite())
        {
            builder.Entity<ApplicationUser>().Property(e => e.Id).HasConversion(g => g.ToByteArray(), b => new Guid(b));
            builder.Entity<ApplicationRole>().Property(e => e.Id).HasConversion(g => g.ToByteArray(), b => new Guid(b));
            builder.Entity<TableSettingUser>().Property(e => e.ApplicationUserId).HasConversion(g => g.ToByteArray(), b => new Guid(b));
            builder.Entity<TableFilter>().Property(e => e.ApplicationUserId).HasConversion(g => g.HasValue ? g.Value.ToByteArray() : null, b => b == null ? null : new Guid(b));
        }
        // Writes pass the value through unchanged. Reads keep the ticks but set Kind to Utc, so an
        // Unspecified value read back at 10:00 becomes 10:00 UTC.
        var dateTimeUtcConverter = new Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<DateTime, DateTime>(
            v => v, v => DateTime.SpecifyKind(v, DateTimeKind.Utc));

        // Applies only to entity types already in the model at this point. Types first added by
        // base.OnModelCreating below do not get the converter.
        builder.Model.GetEntityTypes()
            .ToList()
            .ForEach(t => t.GetProperties()
            .Where(p => p.ClrType == typeof(DateTime) || p.ClrType == typeof(DateTime?))
            .ToList()
            .ForEach(p => p.SetValueConverter(dateTimeUtcConverter)));

        // Platform is stored as the enum member's name. Reading a string that names no
        // HardwarePlatform member makes Enum.Parse throw.
        builder.Entity<DeviceType>().Property(x => x.Platform).HasConversion(
            v => v.ToString(),
            v => (HardwarePlatform?)Enum.Parse(typeof(HardwarePlatform), v)
                );
        builder.AddGlobalQueryFilters(this);
        base.OnModelCreating(builder);
    }

    /// <summary>
    /// Runs only when the tenant filter is on. For each newly added ITenantEntity with a null
    /// TenantId, it assigns TenantIds[0], or UNASSIGNED_TENANT_ID when the list is empty. With
    /// TenantIds [3, 7] such an entry gets 3. DeviceMeta entries are skipped and keep whatever
    /// TenantId they were given.
    /// </summary>
    private void UpdateTenantProperties()
    {
        if (ApplyTenantFilter)
        {
            var insertedEntries = ChangeTracker.Entries<ITenantEntity>().Where(e => e.State == EntityState.Added);
            if(insertedEntries!=null && insertedEntries.Any())
            {
                foreach (var insertedEntry in insertedEntries)
                {
                    if (insertedEntry.Entity is DeviceMeta)
                    {
                        continue;
                    }
                    if (insertedEntry.Property("TenantId").CurrentValue == null)
                    {
                        insertedEntry.Property("TenantId").CurrentValue = TenantIds.Count > 0 ? TenantIds[0] : TenantConst.UNASSIGNED_TENANT_ID;
                    }
                }
            }
        }

    }

    /// <summary>
    /// The stamping order matters. Timestamps, tenant ids and tokens are set before the snapshot
    /// and the base save, so they are written in the same save. If base.SaveChanges throws, nothing
    /// is published, and the event flag and accumulator are not reset.
    /// </summary>
    public override int SaveChanges()
    {
        UpdateBaseProperties();
        UpdateTenantProperties();
        UpdateConcurrencyTokens();
        EntityChangedModel evData = null;
        if (IsChangedEventEnabled)
        {
            evData = GetCacheUpdateEvent();
        }
        var result = base.SaveChanges();

        if (evData?.HasChange == true)
        {
            PublishChangedEvent(evData);

        }
        IsChangedEventEnabled = true;
        CacheUpdateEvent = new EntityChangedModel();
        return result;
    }
    /// <summary>
    /// Skips all stamping and change events, and only toggles SQL Server's IDENTITY_INSERT for T's
    /// table so explicit key values can be inserted. If the save throws, the OFF statement is not
    /// run.
    /// </summary>
    internal int SaveChangesWithIdentityInsert<T>()
    {
        SetIdentityInsert<T>(true);
        int result = base.SaveChanges();
        SetIdentityInsert<T> (false);
        return result;
    }

    /// <summary>
    /// FindEntityType returns null for a type outside the model, so a T that isn't mapped fails
    /// here.
    /// </summary>
    private void SetIdentityInsert<T>(bool enable)
    {
        var entityType = Model.FindEntityType(typeof(T));
        var value = enable ? "ON" : "OFF";
        var sqlCommand = $"SET IDENTITY_INSERT {entityType.GetSchemaQualifiedTableName()} {value}";
        Database.ExecuteSqlRaw(sqlCommand);
    }

    /// <summary>
    /// Builds the change event from the tracker before the save. Serials come from original values,
    /// so a device whose serial is being edited is reported under its old serial. For Added
    /// entries, original and current values are the same.
    /// </summary>
    private EntityChangedModel GetCacheUpdateEvent() {
        var undesiredState = new[] { EntityState.Unchanged, EntityState.Detached };
        var deviceChanges = ChangeTracker.Entries<Device>()
            .Where(e => !undesiredState.Contains(e.State));

        // Keyed by serial, so later sources add a serial only if it is missing. The Add below
        // throws if two tracked devices share an original serial.
        Dictionary<string, SerialUpdate> devices = new Dictionary<string, SerialUpdate>();
        foreach(var device in deviceChanges)
        {
            var serial = device.OriginalValues.GetValue<string>("SerialNumber");
            devices.Add(serial, new SerialUpdate(serial, device.State== EntityState.Deleted));
        }
        var changedEvent = CacheUpdateEvent;
        changedEvent.Tags = ChangeTracker.Entries<Tag>()
            .Where(e => !undesiredState.Contains(e.State))
            .Select(x => new TypeUpdate<Tag>(x.Entity, x.State == EntityState.Deleted))
            .ToList();
        changedEvent.Tenants = ChangeTracker.Entries<Tenant>()
            .Where(e => !undesiredState.Contains(e.State))
            .Select(x => new TypeUpdate<Tenant>(x.Entity, x.State == EntityState.Deleted))
            .ToList();

        // Every changed meta also marks its device serial as changed, not deleted. For example, a
        // modified meta "A1" with no tracked device yields Devices ("A1", false) and Metas ("A1",
        // false).
        var deviceMetas = ChangeTracker.Entries<DeviceMeta>()
            .Where(e => !undesiredState.Contains(e.State))
            .Select(x=> x.OriginalValues.GetValue<string>("SerialNumber"));

        changedEvent.Metas = ChangeTracker.Entries<DeviceMeta>()
            .Where(e => !undesiredState.Contains(e.State))
            .Select(x=> new SerialUpdate(x.OriginalValues.GetValue<string>("SerialNumber"), x.State== EntityState.Deleted))
            .ToList();

        foreach (var meta in deviceMetas)
        {
            if (!devices.ContainsKey(meta))
            {
                devices.Add(meta, new SerialUpdate(meta, false));
            }
        }

        changedEvent.Registrations = ChangeTracker.Entries<DeviceRegistration>()
            .Where(e => !undesiredState.Contains(e.State))
            .Select(x => new SerialUpdate(x.OriginalValues.GetValue<string>("SerialNumber"),
                x.State == EntityState.Deleted))
            .ToList();

        // A changed tag link on a meta counts as a change to that meta's device, so the device
        // entry is refreshed.
        var deviceMetaTags = ChangeTracker.Entries<DeviceMetaTag>()
            .Where(e => e.State != EntityState.Unchanged)
            .Select(x => x.Entity)
            .ToList();

        var metasWithoutSerial = new List<DeviceMetaTag>();

        foreach (var deviceMetaTag in deviceMetaTags)
        {
            if (deviceMetaTag.DeviceMeta != null)
            {
                var deviceSerial = deviceMetaTag.DeviceMeta.SerialNumber;
                if (!devices.ContainsKey(deviceSerial))
                {
                    devices.Add(deviceSerial, new SerialUpdate(deviceSerial, false));
                }
            }
            else
            {
                // The navigation isn't loaded here, so the serial is looked up by meta id below.
                metasWithoutSerial.Add(deviceMetaTag);
            }
        }

        var metaIds = metasWithoutSerial.Select(x => x.DeviceMetaId);
        // DeviceMeta here is the DbSet, so this runs a database query in the middle of the save.
        // It only finds metas already stored, so links to a meta added in this same save are not
        // resolved.
        foreach (var serial in DeviceMeta.Where(x => metaIds.Contains(x.Id)).Select(x => x.SerialNumber))
        {
            if (!devices.ContainsKey(serial))
            {
                devices.Add(serial, new SerialUpdate(serial, false));
            }
        }

        // Returns the same instance as CacheUpdateEvent, now filled.
        changedEvent.Devices.AddRange(devices.Values);
        
        return changedEvent;
    }
    /// <summary>
    /// Follows the same sequence as SaveChanges: stamp, snapshot, save, publish only on success,
    /// then reset.
    /// </summary>
    public async override Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
    {
        UpdateBaseProperties();
        UpdateTenantProperties();
        UpdateConcurrencyTokens();
        EntityChangedModel evData = null;
        if (IsChangedEventEnabled)
        {
            evData = GetCacheUpdateEvent();
        }
        int result = await base.SaveChangesAsync();

        if (evData?.HasChange == true)
        {
            PublishChangedEvent(evData);
        }
        IsChangedEventEnabled = true;
        CacheUpdateEvent = new EntityChangedModel();
        return result;
    }
    /// <summary>
    /// Gives each added or modified Device a new ConcurrencyToken and each role a new Identity
    /// ConcurrencyStamp, so the stored value changes with every write of the row.
    /// </summary>
    private void UpdateConcurrencyTokens()
    {
        foreach (var deviceEntry in ChangeTracker.Entries<Device>().Where(x => x.State == EntityState.Added || x.State == EntityState.Modified))
        {
            deviceEntry.Entity.ConcurrencyToken = Guid.NewGuid();
        }

        foreach (var entry in ChangeTracker.Entries<ApplicationRole>().Where(x => x.State == EntityState.Added || x.State == EntityState.Modified))
        {
            entry.Entity.ConcurrencyStamp = Guid.NewGuid().ToString();
        }
    }
    /// <summary>
    /// Logs the counts, then passes the event to the broker within the save call.
    /// </summary>
    private void PublishChangedEvent(EntityChangedModel changedEvent)
    {
        _logger.LogInformation("Entities changed: {devices} devices, {tags} tags, {tenants} tenants", changedEvent.Devices.Count, changedEvent.Tags.Count, changedEvent.Tenants.Count);
        _entityChangedBroker.OnChanged(changedEvent);
    }
    /// <summary>
    /// For added entries, CreatedAt is set only while it still holds default(DateTime), so a value
    /// the caller set is kept. Added entries get no UpdatedAt. Modified entries always get
    /// UpdatedAt overwritten with the current UTC time.
    /// </summary>
    private void UpdateBaseProperties()
    {
        var insertedOrUpdated = ChangeTracker.Entries<IBaseModel>()
            .Where(e => e.State == EntityState.Added || e.State == EntityState.Modified);
        foreach (var entry in insertedOrUpdated)
        {
            var entity = entry.Entity;

            if (entry.State == EntityState.Added) // inserted
            {
                if (entity.CreatedAt == default)
                {
                    entity.CreatedAt = DateTime.UtcNow;
                }
            }
            else // updated
                entity.UpdatedAt = DateTime.UtcNow;
        }
    }
}
