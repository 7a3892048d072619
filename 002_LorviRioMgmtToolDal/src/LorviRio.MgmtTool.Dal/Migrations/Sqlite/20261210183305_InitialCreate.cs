/*
 * Builds the complete SQLite schema for an empty database: Up creates every table and then every
 * index, and Down drops all the tables again. Up creates each table only after every other table
 * its foreign keys point to. Down reverses that, so a table is dropped only once everything that
 * references it is gone. Columns follow one SQLite mapping throughout: bool and int become
 * INTEGER, DateTime, DateTimeOffset and Guid become TEXT, and byte[] becomes BLOB. Identity tables
 * keyed by BLOB ids sit beside device, settings, tagging, tenant, event-log and table-preference
 * tables.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace LorviRio.MgmtTool.Dal.Migrations.Sqlite
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Integer keys here and in most tables below carry the Sqlite:Autoincrement
            // annotation, so SQLite never reuses an id: with rows 1 to 5, deleting row 5 and
            // inserting again gives 6, not 5. TenantId has no foreign key, so the database does
            // not check that the tenant exists.
            migrationBuilder.CreateTable(
                name: "AdminMessages",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    TenantId = table.Column<int>(type: "INTEGER", nullable: false),
                    Active = table.Column<bool>(type: "INTEGER", nullable: false),
                    Type = table.Column<int>(type: "INTEGER", nullable: false),
                    Content = table.Column<string>(type: "TEXT", nullable: true),
                    BroadcastReport = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // CreatedAt is NOT NULL and UpdatedAt is nullable, a pair repeated on many
                    // tables in this migration.
                    table.PrimaryKey("PK_AdminMessages", x => x.Id);
                });

            // No foreign keys and no index are declared, so the schema does not stop two rows from
            // sharing the same Key; all three text columns may be null.
            migrationBuilder.CreateTable(
                name: "ApplicationLicenses",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Key = table.Column<string>(type: "TEXT", nullable: true),
                    Data = table.Column<string>(type: "TEXT", nullable: true),
                    Signature = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ApplicationLicenses", x => x.Id);
                });

            // Role ids are BLOB values with no autoincrement annotation and may not be null, so
            // every insert must supply the id. The 256 maxLength on Name and NormalizedName is not
            // enforced by SQLite on a TEXT column.
            migrationBuilder.CreateTable(
                name: "AspNetRoles",
                columns: table => new
                {
                    Id = table.Column<byte[]>(type: "BLOB", nullable: false),
                    ADIdentifier = table.Column<string>(type: "TEXT", nullable: true),
                    AADIdentifier = table.Column<string>(type: "TEXT", nullable: true),
                    Protected = table.Column<bool>(type: "INTEGER", nullable: false),
                    ADObjectGUID = table.Column<Guid>(type: "TEXT", nullable: true),
                    Name = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    NormalizedName = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    ConcurrencyStamp = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // The key is the raw byte array, so user-role, role-claim and role-tenant rows
                    // must store identical bytes to match a role.
                    table.PrimaryKey("PK_AspNetRoles", x => x.Id);
                });

            // Users are keyed by an application-supplied BLOB, like roles. Besides the standard
            // identity columns they hold a language, two notification switches, Origin, Disabled
            // and Protected; every bool is stored as INTEGER 0 or 1.
            migrationBuilder.CreateTable(
                name: "AspNetUsers",
                columns: table => new
                {
                    Id = table.Column<byte[]>(type: "BLOB", nullable: false),
                    Role = table.Column<string>(type: "TEXT", nullable: true),
                    Language = table.Column<string>(type: "TEXT", nullable: true),
                    RefreshToken = table.Column<string>(type: "TEXT", nullable: true),
                    AADIdentifier = table.Column<string>(type: "TEXT", nullable: true),
                    RefreshTokenExpiryTime = table.Column<DateTime>(type: "TEXT", nullable: true),
                    EventLogNotification = table.Column<bool>(type: "INTEGER", nullable: false),
                    DeviceHealthNotification = table.Column<bool>(type: "INTEGER", nullable: false),
                    Origin = table.Column<int>(type: "INTEGER", nullable: false),
                    Disabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    ADObjectGUID = table.Column<Guid>(type: "TEXT", nullable: true),
                    Protected = table.Column<bool>(type: "INTEGER", nullable: false),
                    UserName = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    NormalizedUserName = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    Email = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    NormalizedEmail = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    EmailConfirmed = table.Column<bool>(type: "INTEGER", nullable: false),
                    PasswordHash = table.Column<string>(type: "TEXT", nullable: true),
                    SecurityStamp = table.Column<string>(type: "TEXT", nullable: true),
                    ConcurrencyStamp = table.Column<string>(type: "TEXT", nullable: true),
                    PhoneNumber = table.Column<string>(type: "TEXT", nullable: true),
                    PhoneNumberConfirmed = table.Column<bool>(type: "INTEGER", nullable: false),
                    TwoFactorEnabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    LockoutEnd = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    LockoutEnabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    AccessFailedCount = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Six tables reference this key. Claims, logins, user roles, tokens and
                    // TableSettingUsers are deleted along with the user, while TableFilters only
                    // has its owner column set to null.
                    table.PrimaryKey("PK_AspNetUsers", x => x.Id);
                });

            // Each group can point at another row of this same table through the nullable
            // DeviceSettingsGroupId; a null value means the group has no parent.
            migrationBuilder.CreateTable(
                name: "DeviceSettingsGroups",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Type = table.Column<int>(type: "INTEGER", nullable: false),
                    Sorting = table.Column<int>(type: "INTEGER", nullable: false),
                    RequiredFWVersion = table.Column<string>(type: "TEXT", nullable: true),
                    RequiredFeaturePacks = table.Column<int>(type: "INTEGER", nullable: false),
                    ObsoleteSinceFWVersion = table.Column<string>(type: "TEXT", nullable: true),
                    DeviceSettingsGroupId = table.Column<int>(type: "INTEGER", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DeviceSettingsGroups", x => x.Id);
                    // This self-reference gives no onDelete, so the migration builder's default
                    // NoAction applies. While SQLite enforces foreign keys, a group that child
                    // groups still point at cannot be deleted until those children are repointed
                    // or removed.
                    table.ForeignKey(
                        name: "FK_DeviceSettingsGroups_DeviceSettingsGroups_DeviceSettingsGroupId",
                        column: x => x.DeviceSettingsGroupId,
                        principalTable: "DeviceSettingsGroups",
                        principalColumn: "Id");
                });

            // Type gets a unique index further down. Most of the integer and bool columns are NOT
            // NULL, so every insert must carry a value for each of them.
            migrationBuilder.CreateTable(
                name: "DeviceTypes",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    DisplayName = table.Column<string>(type: "TEXT", nullable: true),
                    Type = table.Column<string>(type: "TEXT", nullable: true),
                    Pattern = table.Column<string>(type: "TEXT", nullable: true),
                    IsRegex = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsFallback = table.Column<bool>(type: "INTEGER", nullable: false),
                    RallaRen = table.Column<bool>(type: "INTEGER", nullable: false),
                    FWTypeName = table.Column<string>(type: "TEXT", nullable: true),
                    FWType = table.Column<int>(type: "INTEGER", nullable: false),
                    FWGroup = table.Column<int>(type: "INTEGER", nullable: false),
                    RallaRenVersion = table.Column<int>(type: "INTEGER", nullable: false),
                    MacPollingLanInterfaces = table.Column<int>(type: "INTEGER", nullable: false),
                    MacPollingWlanInterfaces = table.Column<int>(type: "INTEGER", nullable: false),
                    Platform = table.Column<string>(type: "TEXT", nullable: true),
                    Capability = table.Column<int>(type: "INTEGER", nullable: false),
                    PartnerPortalType = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // Devices, SettingsTemplates and DeviceSettingsGroupDeviceTypes all reference
                    // this key with cascade, so deleting one device type also removes its devices,
                    // its templates and its group links.
                    table.PrimaryKey("PK_DeviceTypes", x => x.Id);
                });

            // Each EventLogs row heads a log entry, and the EventLogDevices rows under it are
            // deleted with it. Like every maxLength in this migration, the 50-character limit on
            // CorrelationId is not enforced by SQLite on TEXT.
            migrationBuilder.CreateTable(
                name: "EventLogs",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ExecutionDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Trigger = table.Column<int>(type: "INTEGER", nullable: false),
                    TriggerInfo = table.Column<string>(type: "TEXT", nullable: true),
                    Result = table.Column<int>(type: "INTEGER", nullable: false),
                    UserName = table.Column<string>(type: "TEXT", nullable: true),
                    UserAction = table.Column<int>(type: "INTEGER", nullable: false),
                    Target = table.Column<string>(type: "TEXT", nullable: true),
                    AffectedDevices = table.Column<int>(type: "INTEGER", nullable: false),
                    NotificationSent = table.Column<bool>(type: "INTEGER", nullable: false),
                    ReadAcknowledge = table.Column<bool>(type: "INTEGER", nullable: false),
                    CorrelationId = table.Column<string>(type: "TEXT", maxLength: 50, nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // ExecutionDate gets its own non-unique index below. Because DateTime is
                    // stored as sortable ISO-like text, range filters and ordering on that column
                    // follow chronological order.
                    table.PrimaryKey("PK_EventLogs", x => x.Id);
                });

            // Jobs has no relationships and no index on Guid, so a lookup by Guid scans the whole
            // table and the database accepts duplicate Guids.
            migrationBuilder.CreateTable(
                name: "Jobs",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Guid = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Jobs", x => x.Id);
                });

            // Holds Interval, CronInterval, the last ExecutionDate and its report, and a Payload
            // whose 1024-character limit SQLite does not check. As in AdminMessages, TenantId has
            // no foreign key.
            migrationBuilder.CreateTable(
                name: "ScheduledTasks",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    TenantId = table.Column<int>(type: "INTEGER", nullable: false),
                    Action = table.Column<int>(type: "INTEGER", nullable: false),
                    Interval = table.Column<int>(type: "INTEGER", nullable: false),
                    CronInterval = table.Column<string>(type: "TEXT", nullable: true),
                    ExecutionDate = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ExecutionReport = table.Column<string>(type: "TEXT", nullable: true),
                    ForceExecution = table.Column<bool>(type: "INTEGER", nullable: false),
                    Payload = table.Column<string>(type: "TEXT", maxLength: 1024, nullable: true),
                    Password = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // ScheduledTaskTags references this key with cascade, so deleting a task also
                    // removes its tag links.
                    table.PrimaryKey("PK_ScheduledTasks", x => x.Id);
                });

            // TableKey becomes unique further down. SQLite treats NULLs as distinct in a unique
            // index, so several rows with a null TableKey are still accepted.
            migrationBuilder.CreateTable(
                name: "TableSettings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    TableKey = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // TableFilters and TableSettingUsers both cascade from this key, so deleting a
                    // table setting removes its saved filters and every user's preference row for
                    // it.
                    table.PrimaryKey("PK_TableSettings", x => x.Id);
                });

            // Tags are the shared principal for three join tables. The unique index on Name, added
            // later, allows only one tag per name under SQLite's default case-sensitive
            // comparison, so names differing only in case can coexist.
            migrationBuilder.CreateTable(
                name: "Tags",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Tags", x => x.Id);
                });

            // DeviceMeta and AspNetRoleTenants both cascade from Tenants, and deleting DeviceMeta
            // cascades on to DeviceMetaTag. Devices or DeviceRegistrations that still reference
            // that DeviceMeta by serial number block the whole tenant delete instead.
            migrationBuilder.CreateTable(
                name: "Tenants",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Tenants", x => x.Id);
                });

            // RoleId must match an existing role's bytes. The RoleId index created later serves
            // lookups of a role's claims and the cascade from AspNetRoles.
            migrationBuilder.CreateTable(
                name: "AspNetRoleClaims",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    RoleId = table.Column<byte[]>(type: "BLOB", nullable: false),
                    ClaimType = table.Column<string>(type: "TEXT", nullable: true),
                    ClaimValue = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AspNetRoleClaims", x => x.Id);
                    table.ForeignKey(
                        name: "FK_AspNetRoleClaims_AspNetRoles_RoleId",
                        column: x => x.RoleId,
                        principalTable: "AspNetRoles",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // User claims have the same shape as role claims. No unique index covers type and
            // value, so one user may hold the same claim more than once.
            migrationBuilder.CreateTable(
                name: "AspNetUserClaims",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    UserId = table.Column<byte[]>(type: "BLOB", nullable: false),
                    ClaimType = table.Column<string>(type: "TEXT", nullable: true),
                    ClaimValue = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AspNetUserClaims", x => x.Id);
                    table.ForeignKey(
                        name: "FK_AspNetUserClaims_AspNetUsers_UserId",
                        column: x => x.UserId,
                        principalTable: "AspNetUsers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // External logins have no surrogate id. The composite key lets one external account
            // belong to only one user, and the separate UserId index serves lookups of all logins
            // for one user.
            migrationBuilder.CreateTable(
                name: "AspNetUserLogins",
                columns: table => new
                {
                    LoginProvider = table.Column<string>(type: "TEXT", nullable: false),
                    ProviderKey = table.Column<string>(type: "TEXT", nullable: false),
                    ProviderDisplayName = table.Column<string>(type: "TEXT", nullable: true),
                    UserId = table.Column<byte[]>(type: "BLOB", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AspNetUserLogins", x => new { x.LoginProvider, x.ProviderKey });
                    table.ForeignKey(
                        name: "FK_AspNetUserLogins_AspNetUsers_UserId",
                        column: x => x.UserId,
                        principalTable: "AspNetUsers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Pure join between users and roles; the composite key stops the same role from being
            // assigned to a user twice.
            migrationBuilder.CreateTable(
                name: "AspNetUserRoles",
                columns: table => new
                {
                    UserId = table.Column<byte[]>(type: "BLOB", nullable: false),
                    RoleId = table.Column<byte[]>(type: "BLOB", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AspNetUserRoles", x => new { x.UserId, x.RoleId });
                    // Both sides cascade, so the link row disappears whether the user or the role
                    // is deleted. The RoleId index created later is needed because the composite
                    // key begins with UserId and cannot serve lookups by role.
                    table.ForeignKey(
                        name: "FK_AspNetUserRoles_AspNetRoles_RoleId",
                        column: x => x.RoleId,
                        principalTable: "AspNetRoles",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_AspNetUserRoles_AspNetUsers_UserId",
                        column: x => x.UserId,
                        principalTable: "AspNetUsers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Tokens are keyed by user, provider and name together, so each user holds at most one
            // value per provider and token name, and Value is the only non-key column.
            migrationBuilder.CreateTable(
                name: "AspNetUserTokens",
                columns: table => new
                {
                    UserId = table.Column<byte[]>(type: "BLOB", nullable: false),
                    LoginProvider = table.Column<string>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Value = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AspNetUserTokens", x => new { x.UserId, x.LoginProvider, x.Name });
                    table.ForeignKey(
                        name: "FK_AspNetUserTokens_AspNetUsers_UserId",
                        column: x => x.UserId,
                        principalTable: "AspNetUsers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Each setting belongs to exactly one group because GroupId is NOT NULL, and it is
            // deleted with that group. Key is unique only within a group, through the composite
            // index below.
            migrationBuilder.CreateTable(
                name: "DeviceSettings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Key = table.Column<string>(type: "TEXT", nullable: true),
                    Type = table.Column<int>(type: "INTEGER", nullable: false),
                    Source = table.Column<int>(type: "INTEGER", nullable: false),
                    RequiredFWVersion = table.Column<string>(type: "TEXT", maxLength: 16, nullable: true),
                    ObsoleteSinceFWVersion = table.Column<string>(type: "TEXT", maxLength: 16, nullable: true),
                    GroupId = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DeviceSettings", x => x.Id);
                    table.ForeignKey(
                        name: "FK_DeviceSettings_DeviceSettingsGroups_GroupId",
                        column: x => x.GroupId,
                        principalTable: "DeviceSettingsGroups",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Joins settings groups to device types and stores version and feature-pack
            // requirements for each pair. The (GroupId, TypeId) key allows one row per pair, and
            // deleting either side deletes the row.
            migrationBuilder.CreateTable(
                name: "DeviceSettingsGroupDeviceTypes",
                columns: table => new
                {
                    GroupId = table.Column<int>(type: "INTEGER", nullable: false),
                    TypeId = table.Column<int>(type: "INTEGER", nullable: false),
                    RequiredFWVersion = table.Column<string>(type: "TEXT", maxLength: 16, nullable: true),
                    ObsoleteSinceFWVersion = table.Column<string>(type: "TEXT", maxLength: 16, nullable: true),
                    RequiredFeaturePack = table.Column<int>(type: "INTEGER", nullable: false),
                    FeaturePackRequiredSinceFWVersion = table.Column<string>(type: "TEXT", maxLength: 16, nullable: true),
                    FeaturePackObsoletSinceFWVersion = table.Column<string>(type: "TEXT", maxLength: 16, nullable: true),
                    RequiredModels = table.Column<string>(type: "TEXT", maxLength: 512, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DeviceSettingsGroupDeviceTypes", x => new { x.GroupId, x.TypeId });
                    table.ForeignKey(
                        name: "FK_DeviceSettingsGroupDeviceTypes_DeviceSettingsGroups_GroupId",
                        column: x => x.GroupId,
                        principalTable: "DeviceSettingsGroups",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_DeviceSettingsGroupDeviceTypes_DeviceTypes_TypeId",
                        column: x => x.TypeId,
                        principalTable: "DeviceTypes",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Each template belongs to a device type and is deleted with it. Content is an
            // optional BLOB, and no constraint covers Name or FWVersion, so several templates may
            // share them.
            migrationBuilder.CreateTable(
                name: "SettingsTemplates",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    DeviceTypeId = table.Column<int>(type: "INTEGER", nullable: false),
                    FWVersion = table.Column<string>(type: "TEXT", nullable: true),
                    FilePath = table.Column<string>(type: "TEXT", nullable: true),
                    Content = table.Column<byte[]>(type: "BLOB", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SettingsTemplates", x => x.Id);
                    table.ForeignKey(
                        name: "FK_SettingsTemplates_DeviceTypes_DeviceTypeId",
                        column: x => x.DeviceTypeId,
                        principalTable: "DeviceTypes",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Per-device rows of an event log. SerialNumber and TenantId have plain indexes but no
            // foreign keys, so these rows are not removed when device metadata or a tenant is
            // deleted, only when their EventLog is.
            migrationBuilder.CreateTable(
                name: "EventLogDevices",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 10, nullable: true),
                    IpAddress = table.Column<string>(type: "TEXT", nullable: true),
                    Description = table.Column<string>(type: "TEXT", nullable: true),
                    FWVersion = table.Column<string>(type: "TEXT", nullable: true),
                    TenantId = table.Column<int>(type: "INTEGER", nullable: false),
                    State = table.Column<int>(type: "INTEGER", nullable: false),
                    ErrorMessage = table.Column<string>(type: "TEXT", nullable: true),
                    EventLogId = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_EventLogDevices", x => x.Id);
                    table.ForeignKey(
                        name: "FK_EventLogDevices_EventLogs_EventLogId",
                        column: x => x.EventLogId,
                        principalTable: "EventLogs",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Saved filters of a table setting. ColumnFilterJson is plain TEXT with no JSON check
            // in the database, and ApplicationUserId is optional, so a filter can exist with no
            // owning user.
            migrationBuilder.CreateTable(
                name: "TableFilters",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    ColumnFilterJson = table.Column<string>(type: "TEXT", nullable: true),
                    TableSettingId = table.Column<int>(type: "INTEGER", nullable: false),
                    ApplicationUserId = table.Column<byte[]>(type: "BLOB", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TableFilters", x => x.Id);
                    // SetNull means deleting the user keeps the filter row and clears
                    // ApplicationUserId. Every other reference to AspNetUsers in this migration
                    // cascades instead.
                    table.ForeignKey(
                        name: "FK_TableFilters_AspNetUsers_ApplicationUserId",
                        column: x => x.ApplicationUserId,
                        principalTable: "AspNetUsers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                    table.ForeignKey(
                        name: "FK_TableFilters_TableSettings_TableSettingId",
                        column: x => x.TableSettingId,
                        principalTable: "TableSettings",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Links admin messages to tags. The composite key stops a message from getting the
            // same tag twice, and both foreign keys cascade, so deleting either a message or a tag
            // removes only the link rows.
            migrationBuilder.CreateTable(
                name: "AdminMessageTags",
                columns: table => new
                {
                    AdminMessageId = table.Column<int>(type: "INTEGER", nullable: false),
                    TagId = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AdminMessageTags", x => new { x.AdminMessageId, x.TagId });
                    table.ForeignKey(
                        name: "FK_AdminMessageTags_AdminMessages_AdminMessageId",
                        column: x => x.AdminMessageId,
                        principalTable: "AdminMessages",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_AdminMessageTags_Tags_TagId",
                        column: x => x.TagId,
                        principalTable: "Tags",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Same join shape as AdminMessageTags, here between scheduled tasks and tags, with
            // cascade on both sides.
            migrationBuilder.CreateTable(
                name: "ScheduledTaskTags",
                columns: table => new
                {
                    ScheduledTaskId = table.Column<int>(type: "INTEGER", nullable: false),
                    TagId = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ScheduledTaskTags", x => new { x.ScheduledTaskId, x.TagId });
                    table.ForeignKey(
                        name: "FK_ScheduledTaskTags_ScheduledTasks_ScheduledTaskId",
                        column: x => x.ScheduledTaskId,
                        principalTable: "ScheduledTasks",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_ScheduledTaskTags_Tags_TagId",
                        column: x => x.TagId,
                        principalTable: "Tags",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Grants a role access to a tenant with an AccessLevel number. The composite key
            // allows exactly one level per role and tenant, so changing the level means updating
            // that row rather than inserting another.
            migrationBuilder.CreateTable(
                name: "AspNetRoleTenants",
                columns: table => new
                {
                    ApplicationRoleId = table.Column<byte[]>(type: "BLOB", nullable: false),
                    TenantId = table.Column<int>(type: "INTEGER", nullable: false),
                    AccessLevel = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AspNetRoleTenants", x => new { x.ApplicationRoleId, x.TenantId });
                    table.ForeignKey(
                        name: "FK_AspNetRoleTenants_AspNetRoles_ApplicationRoleId",
                        column: x => x.ApplicationRoleId,
                        principalTable: "AspNetRoles",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_AspNetRoleTenants_Tenants_TenantId",
                        column: x => x.TenantId,
                        principalTable: "Tenants",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Device metadata has an autoincrement Id, but SerialNumber is NOT NULL here and
            // serves as a second key. Each row belongs to exactly one tenant and is deleted with
            // it.
            migrationBuilder.CreateTable(
                name: "DeviceMeta",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    SerialNumber = table.Column<string>(type: "TEXT", nullable: false),
                    TenantId = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DeviceMeta", x => x.Id);
                    // This alternate key gives DeviceRegistrations and Devices a unique target, so
                    // their foreign keys can reference this table by serial number rather than by
                    // Id.
                    table.UniqueConstraint("AK_DeviceMeta_SerialNumber", x => x.SerialNumber);
                    table.ForeignKey(
                        name: "FK_DeviceMeta_Tenants_TenantId",
                        column: x => x.TenantId,
                        principalTable: "Tenants",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Per-user preferences for a table setting, keyed by the user and table-setting pair,
            // so each user has one row per table. Id is an ordinary NOT NULL integer outside the
            // key with no autoincrement, so inserts must set it.
            migrationBuilder.CreateTable(
                name: "TableSettingUsers",
                columns: table => new
                {
                    ApplicationUserId = table.Column<byte[]>(type: "BLOB", nullable: false),
                    TableSettingId = table.Column<int>(type: "INTEGER", nullable: false),
                    TableFilterId = table.Column<int>(type: "INTEGER", nullable: true),
                    Id = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TableSettingUsers", x => new { x.ApplicationUserId, x.TableSettingId });
                    table.ForeignKey(
                        name: "FK_TableSettingUsers_AspNetUsers_ApplicationUserId",
                        column: x => x.ApplicationUserId,
                        principalTable: "AspNetUsers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // With no onDelete, NoAction applies here. A TableFilter that a user's row
                    // still selects cannot be deleted on its own until TableFilterId is cleared or
                    // that row is removed.
                    table.ForeignKey(
                        name: "FK_TableSettingUsers_TableFilters_TableFilterId",
                        column: x => x.TableFilterId,
                        principalTable: "TableFilters",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_TableSettingUsers_TableSettings_TableSettingId",
                        column: x => x.TableSettingId,
                        principalTable: "TableSettings",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Joins device metadata to tags, with the same composite key and cascade on both sides
            // as the other tag join tables.
            migrationBuilder.CreateTable(
                name: "DeviceMetaTag",
                columns: table => new
                {
                    DeviceMetaId = table.Column<int>(type: "INTEGER", nullable: false),
                    TagId = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DeviceMetaTag", x => new { x.DeviceMetaId, x.TagId });
                    table.ForeignKey(
                        name: "FK_DeviceMetaTag_DeviceMeta_DeviceMetaId",
                        column: x => x.DeviceMetaId,
                        principalTable: "DeviceMeta",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_DeviceMetaTag_Tags_TagId",
                        column: x => x.TagId,
                        principalTable: "Tags",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Registrations reference DeviceMeta by SerialNumber, not by Id. MacAddress and
            // SerialNumber each get a unique index below, so there is at most one registration per
            // MAC address and per serial number.
            migrationBuilder.CreateTable(
                name: "DeviceRegistrations",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    MacAddress = table.Column<string>(type: "TEXT", nullable: true),
                    SerialNumber = table.Column<string>(type: "TEXT", nullable: true),
                    Secret = table.Column<string>(type: "TEXT", nullable: true),
                    PendingSecret = table.Column<string>(type: "TEXT", nullable: true),
                    AccessPermission = table.Column<int>(type: "INTEGER", nullable: false),
                    OnboardingNotificationSent = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DeviceRegistrations", x => x.Id);
                    // No onDelete gives NoAction. A registration with a null SerialNumber needs no
                    // DeviceMeta row at all, while a non-null value must match an existing
                    // DeviceMeta serial number whenever foreign keys are enforced.
                    table.ForeignKey(
                        name: "FK_DeviceRegistrations_DeviceMeta_SerialNumber",
                        column: x => x.SerialNumber,
                        principalTable: "DeviceMeta",
                        principalColumn: "SerialNumber");
                });

            // Every device needs a DeviceTypeId, while SerialNumber is optional but must match a
            // DeviceMeta serial when it is set. SQLite does not enforce the 1024 and 32 length
            // limits on Content and Model.
            migrationBuilder.CreateTable(
                name: "Devices",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    SerialNumber = table.Column<string>(type: "TEXT", nullable: true),
                    FWVersion = table.Column<string>(type: "TEXT", nullable: true),
                    BuildNumber = table.Column<string>(type: "TEXT", nullable: true),
                    DeviceTypeId = table.Column<int>(type: "INTEGER", nullable: false),
                    Address = table.Column<string>(type: "TEXT", nullable: true),
                    VZConnected = table.Column<int>(type: "INTEGER", nullable: false),
                    PresentationMode = table.Column<int>(type: "INTEGER", nullable: false),
                    EthernetMode = table.Column<int>(type: "INTEGER", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: true),
                    MirroringOn = table.Column<bool>(type: "INTEGER", nullable: false),
                    UseSSL = table.Column<bool>(type: "INTEGER", nullable: false),
                    Password = table.Column<string>(type: "TEXT", nullable: true),
                    Mac1 = table.Column<string>(type: "TEXT", nullable: true),
                    Mac2 = table.Column<string>(type: "TEXT", nullable: true),
                    MacWlan = table.Column<string>(type: "TEXT", nullable: true),
                    IpLan1 = table.Column<string>(type: "TEXT", nullable: true),
                    IpLan2 = table.Column<string>(type: "TEXT", nullable: true),
                    IpWlan = table.Column<string>(type: "TEXT", nullable: true),
                    Content = table.Column<string>(type: "TEXT", maxLength: 1024, nullable: true),
                    Model = table.Column<string>(type: "TEXT", maxLength: 32, nullable: true),
                    IsRaucSupported = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsMgmtHubDevice = table.Column<bool>(type: "INTEGER", nullable: false),
                    ConcurrencyToken = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Devices", x => x.Id);
                    // This is NoAction too, so a DeviceMeta row cannot be deleted while a device
                    // still carries its serial number, and the same block stops a tenant cascade
                    // that reaches that DeviceMeta.
                    table.ForeignKey(
                        name: "FK_Devices_DeviceMeta_SerialNumber",
                        column: x => x.SerialNumber,
                        principalTable: "DeviceMeta",
                        principalColumn: "SerialNumber");
                    // Cascade here means that deleting a device type deletes every device of that
                    // type.
                    table.ForeignKey(
                        name: "FK_Devices_DeviceTypes_DeviceTypeId",
                        column: x => x.DeviceTypeId,
                        principalTable: "DeviceTypes",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Indexes are created only after every table exists. The TagId index serves tag-side
            // lookups and the cascade from Tags, because the composite key begins with
            // AdminMessageId.
            migrationBuilder.CreateIndex(
                name: "IX_AdminMessageTags_TagId",
                table: "AdminMessageTags",
                column: "TagId");

            migrationBuilder.CreateIndex(
                name: "IX_AspNetRoleClaims_RoleId",
                table: "AspNetRoleClaims",
                column: "RoleId");

            // Unique on NormalizedName, so two roles cannot share a normalized name; SQLite does
            // not count null names as a clash.
            migrationBuilder.CreateIndex(
                name: "RoleNameIndex",
                table: "AspNetRoles",
                column: "NormalizedName",
                unique: true);

            // The composite key of AspNetRoleTenants begins with ApplicationRoleId, so this index
            // serves lookups and cascades that start from a tenant.
            migrationBuilder.CreateIndex(
                name: "IX_AspNetRoleTenants_TenantId",
                table: "AspNetRoleTenants",
                column: "TenantId");

            migrationBuilder.CreateIndex(
                name: "IX_AspNetUserClaims_UserId",
                table: "AspNetUserClaims",
                column: "UserId");

            migrationBuilder.CreateIndex(
                name: "IX_AspNetUserLogins_UserId",
                table: "AspNetUserLogins",
                column: "UserId");

            migrationBuilder.CreateIndex(
                name: "IX_AspNetUserRoles_RoleId",
                table: "AspNetUserRoles",
                column: "RoleId");

            // EmailIndex is not unique, so the database itself accepts two users with the same
            // normalized email; only the user-name index below rejects duplicates.
            migrationBuilder.CreateIndex(
                name: "EmailIndex",
                table: "AspNetUsers",
                column: "NormalizedEmail");

            migrationBuilder.CreateIndex(
                name: "UserNameIndex",
                table: "AspNetUsers",
                column: "NormalizedUserName",
                unique: true);

            // Unique on SerialNumber, matching the alternate key above, so inserting a second
            // DeviceMeta with an existing serial number fails.
            migrationBuilder.CreateIndex(
                name: "IX_DeviceMeta_SerialNumber",
                table: "DeviceMeta",
                column: "SerialNumber",
                unique: true);

            // Serves per-tenant queries on device metadata and the cascade from Tenants.
            migrationBuilder.CreateIndex(
                name: "IX_DeviceMeta_TenantId",
                table: "DeviceMeta",
                column: "TenantId");

            // The DeviceMetaTag key begins with DeviceMetaId, so this index serves lookups by tag
            // and the cascade when a tag is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_DeviceMetaTag_TagId",
                table: "DeviceMetaTag",
                column: "TagId");

            // Unique MacAddress: a second registration with the same MAC fails, but several rows
            // with a null MacAddress are accepted because SQLite treats NULLs as distinct.
            migrationBuilder.CreateIndex(
                name: "IX_DeviceRegistrations_MacAddress",
                table: "DeviceRegistrations",
                column: "MacAddress",
                unique: true);

            // Unique SerialNumber on registrations, so each DeviceMeta serial number has at most
            // one registration; null serial numbers do not clash.
            migrationBuilder.CreateIndex(
                name: "IX_DeviceRegistrations_SerialNumber",
                table: "DeviceRegistrations",
                column: "SerialNumber",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Devices_DeviceTypeId",
                table: "Devices",
                column: "DeviceTypeId");

            // At most one device row per serial number, so each DeviceMeta serial number maps to
            // at most one device.
            migrationBuilder.CreateIndex(
                name: "IX_Devices_SerialNumber",
                table: "Devices",
                column: "SerialNumber",
                unique: true);

            // GroupId gets its own index because the composite index below starts with Key and
            // cannot serve lookups by GroupId alone, such as the cascade from a deleted group.
            migrationBuilder.CreateIndex(
                name: "IX_DeviceSettings_GroupId",
                table: "DeviceSettings",
                column: "GroupId");

            // Unique over (Key, GroupId): Key a may appear once in group 1 and once in group 2,
            // but a second a in group 1 is rejected; rows with a null Key never clash.
            migrationBuilder.CreateIndex(
                name: "IX_DeviceSettings_Key_GroupId",
                table: "DeviceSettings",
                columns: new[] { "Key", "GroupId" },
                unique: true);

            // The key of the join table starts with GroupId, so this index serves lookups by
            // device type and the cascade from DeviceTypes.
            migrationBuilder.CreateIndex(
                name: "IX_DeviceSettingsGroupDeviceTypes_TypeId",
                table: "DeviceSettingsGroupDeviceTypes",
                column: "TypeId");

            // Serves finding child groups by parent and the NoAction check when a parent group is
            // deleted.
            migrationBuilder.CreateIndex(
                name: "IX_DeviceSettingsGroups_DeviceSettingsGroupId",
                table: "DeviceSettingsGroups",
                column: "DeviceSettingsGroupId");

            // Allows at most one settings group for each Type value.
            migrationBuilder.CreateIndex(
                name: "IX_DeviceSettingsGroups_Type",
                table: "DeviceSettingsGroups",
                column: "Type",
                unique: true);

            // Unique Type text on DeviceTypes; as with the other nullable unique columns, several
            // null values still pass.
            migrationBuilder.CreateIndex(
                name: "IX_DeviceTypes_Type",
                table: "DeviceTypes",
                column: "Type",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_EventLogDevices_EventLogId",
                table: "EventLogDevices",
                column: "EventLogId");

            // Plain, non-unique index, so the same serial number may appear in many log entries.
            migrationBuilder.CreateIndex(
                name: "IX_EventLogDevices_SerialNumber",
                table: "EventLogDevices",
                column: "SerialNumber");

            migrationBuilder.CreateIndex(
                name: "IX_EventLogDevices_TenantId",
                table: "EventLogDevices",
                column: "TenantId");

            // Non-unique index for filtering and sorting event logs by time.
            migrationBuilder.CreateIndex(
                name: "IX_EventLogs_ExecutionDate",
                table: "EventLogs",
                column: "ExecutionDate");

            // Same reason as the other TagId indexes: the key of ScheduledTaskTags begins with
            // ScheduledTaskId.
            migrationBuilder.CreateIndex(
                name: "IX_ScheduledTaskTags_TagId",
                table: "ScheduledTaskTags",
                column: "TagId");

            migrationBuilder.CreateIndex(
                name: "IX_SettingsTemplates_DeviceTypeId",
                table: "SettingsTemplates",
                column: "DeviceTypeId");

            // Serves finding a user's filters and the SetNull update when that user is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_TableFilters_ApplicationUserId",
                table: "TableFilters",
                column: "ApplicationUserId");

            migrationBuilder.CreateIndex(
                name: "IX_TableFilters_TableSettingId",
                table: "TableFilters",
                column: "TableSettingId");

            migrationBuilder.CreateIndex(
                name: "IX_TableSettings_TableKey",
                table: "TableSettings",
                column: "TableKey",
                unique: true);

            // Lets the NoAction check find user rows that still reference a filter that is being
            // deleted.
            migrationBuilder.CreateIndex(
                name: "IX_TableSettingUsers_TableFilterId",
                table: "TableSettingUsers",
                column: "TableFilterId");

            migrationBuilder.CreateIndex(
                name: "IX_TableSettingUsers_TableSettingId",
                table: "TableSettingUsers",
                column: "TableSettingId");

            migrationBuilder.CreateIndex(
                name: "IX_Tags_Name",
                table: "Tags",
                column: "Name",
                unique: true);

            // Tenant names are unique under SQLite's default case-sensitive comparison.
            migrationBuilder.CreateIndex(
                name: "IX_Tenants_Name",
                table: "Tenants",
                column: "Name",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Removes the whole schema and all its data. Tables that no other table references are
            // dropped first, and tables that are referenced follow only after all their
            // dependents, so no drop leaves a foreign key pointing at a missing table. Dropping a
            // table also drops its indexes in SQLite, which is why no index is dropped separately.
            migrationBuilder.DropTable(
                name: "AdminMessageTags");

            migrationBuilder.DropTable(
                name: "ApplicationLicenses");

            migrationBuilder.DropTable(
                name: "AspNetRoleClaims");

            migrationBuilder.DropTable(
                name: "AspNetRoleTenants");

            migrationBuilder.DropTable(
                name: "AspNetUserClaims");

            migrationBuilder.DropTable(
                name: "AspNetUserLogins");

            migrationBuilder.DropTable(
                name: "AspNetUserRoles");

            migrationBuilder.DropTable(
                name: "AspNetUserTokens");

            migrationBuilder.DropTable(
                name: "DeviceMetaTag");

            migrationBuilder.DropTable(
                name: "DeviceRegistrations");

            migrationBuilder.DropTable(
                name: "Devices");

            migrationBuilder.DropTable(
                name: "DeviceSettings");

            migrationBuilder.DropTable(
                name: "DeviceSettingsGroupDeviceTypes");

            migrationBuilder.DropTable(
                name: "EventLogDevices");

            migrationBuilder.DropTable(
                name: "Jobs");

            migrationBuilder.DropTable(
                name: "ScheduledTaskTags");

            migrationBuilder.DropTable(
                name: "SettingsTemplates");

            migrationBuilder.DropTable(
                name: "TableSettingUsers");

            // The second group starts here: each of these tables was referenced only by tables
            // that are already gone.
            migrationBuilder.DropTable(
                name: "AdminMessages");

            migrationBuilder.DropTable(
                name: "AspNetRoles");

            // DeviceMeta can only be dropped after DeviceMetaTag, DeviceRegistrations and Devices,
            // since all three reference it; Tenants comes later because DeviceMeta references it.
            migrationBuilder.DropTable(
                name: "DeviceMeta");

            migrationBuilder.DropTable(
                name: "DeviceSettingsGroups");

            migrationBuilder.DropTable(
                name: "EventLogs");

            migrationBuilder.DropTable(
                name: "ScheduledTasks");

            migrationBuilder.DropTable(
                name: "Tags");

            // DeviceTypes goes only after Devices, SettingsTemplates and
            // DeviceSettingsGroupDeviceTypes are gone.
            migrationBuilder.DropTable(
                name: "DeviceTypes");

            // TableFilters has to wait for TableSettingUsers and must come before AspNetUsers and
            // TableSettings, the two tables it references.
            migrationBuilder.DropTable(
                name: "TableFilters");

            migrationBuilder.DropTable(
                name: "Tenants");

            migrationBuilder.DropTable(
                name: "AspNetUsers");

            // TableSettings is dropped last, together with AspNetUsers, because both TableFilters
            // and TableSettingUsers referenced it.
            migrationBuilder.DropTable(
                name: "TableSettings");
        }
    }
}
