/*
 * Builds the ASP.NET Core host for the management API and runs it. Startup first pins the working
 * directory to the executable's folder and starts a console bootstrap logger. It then layers the
 * configuration sources and picks in-process IIS hosting or Kestrel. Next it registers options,
 * identity, device, firmware, scheduling and background services, and builds the app. Before the
 * HTTP pipeline and endpoints are assembled, it applies database schema and data migrations and
 * runs the one-time jobs. Any exception during setup is logged as fatal and rethrown, so the
 * process does not start with a half-configured host.
 */
using System.Data.Common;
using System.Diagnostics;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Text;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Net.Http.Headers;
using Serilog;
using LorviRio.MgmtTool.Api;
using LorviRio.MgmtTool.Api.Config.Migrations;
using LorviRio.MgmtTool.Api.Extensions;
using LorviRio.MgmtTool.Api.Helpers;
using LorviRio.MgmtTool.Api.Hubs.DeviceState;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Services;
using LorviRio.MgmtTool.Api.Services.Authentication;
using LorviRio.MgmtTool.Api.Services.Authorization;
using LorviRio.MgmtTool.Api.Services.DeviceHub.Onboarding;
using LorviRio.MgmtTool.Api.Services.DeviceHub.Rx;
using LorviRio.MgmtTool.Api.Services.DeviceHub.WebServer;
using LorviRio.MgmtTool.Api.Services.DeviceHub.WebSocketServer;
using LorviRio.MgmtTool.Api.Services.Discovery;
using LorviRio.MgmtTool.Api.Services.EventLogging;
using LorviRio.MgmtTool.Api.Services.Jobs;
using LorviRio.MgmtTool.Api.Services.Licensing;
using LorviRio.MgmtTool.Api.Services.SystemCheck;
using LorviRio.MgmtTool.Api.Services.TaskScheduler;
using LorviRio.MgmtTool.Api.Services.TaskScheduler.Runners;
using LorviRio.MgmtTool.Api.Services.Validation;
using LorviRio.MgmtTool.Api.Swagger;
using LorviRio.MgmtTool.Dal;
using LorviRio.MgmtTool.Dal.Extensions;
using LorviRio.MgmtTool.Dal.Helpers;
using LorviRio.MgmtTool.Dal.Interfaces;
using LorviRio.MgmtTool.Dal.Jobs;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Dal.Shared.Interfaces;
using LorviRio.MgmtTool.Shared.Configuration;
using LorviRio.MgmtTool.Shared.Const;
using LorviRio.MgmtTool.Shared.FPMgmt;
using LorviRio.MgmtTool.Shared.Helpers;
using LorviRio.MgmtTool.Shared.Interfaces;
using LorviRio.MgmtTool.Shared.Services;
using LorviRio.MgmtTool.Shared.RallaRen;
using LorviRio.MgmtTool.Api.Services.RallaRenCommunicator;
using LorviRio.MgmtTool.Api.Services.ActionProcessing;
using LorviRio.MgmtTool.Api.Services.ActionProcessing.FwUpdate;
using LorviRio.MgmtTool.Api.Services.RallaRenCommunicator.RallaRen;
using LorviRio.MgmtTool.Api.Services.Firmware;
using LorviRio.MgmtTool.Api.Services.Firmware.Parsers;
using LorviRio.MgmtTool.Api.Services.AdminMessages;
using LorviRio.MgmtTool.Api.Services.FeaturePackHandling;
using LorviRio.MgmtTool.Api.Services.HealthCheckMonitor;
using LorviRio.MgmtTool.Api.Services.Settings;
using LorviRio.MgmtTool.Api.Services.TaskScheduler.Runners.FwUpdate;
using LorviRio.MgmtTool.Api.Services.RallaRenCommunicator;
using Microsoft.AspNetCore.Hosting;
using LorviRio.MgmtTool.Shared.Const;
using LorviRio.MgmtTool.Api.Net;
using LorviRio.MgmtTool.Api.Services.ActionProcessing.Workers;
using LorviRio.MgmtTool.Dal.Interfaces;
using LorviRio.MgmtTool.Api.Services.EventLogging;
using LorviRio.MgmtTool.Api.Services.Jobs;
using LorviRio.MgmtTool.Dal.Jobs;
using Serilog.Events;
using Serilog.Extensions.Hosting;
using LorviRio.MgmtTool.Api.Services.Validation;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Api.Services.DeviceHub.WebSocketServer;
using LorviRio.MgmtTool.Shared.Services;
using System.Linq;

namespace LorviRio.MgmtTool.Api
{
    public class Program
    {
        // For more info see: https://aka.ms/aspnetcore-hosting-2.2
        public static void Main(string[] args)
        {
            // CreateWebApiApplication returns a built but not yet started application. Run then
            // blocks until shutdown, and at shutdown the ApplicationStopping callback registered
            // during setup fires.
            var host = CreateWebApiApplication(args);
            host.Run();
        }


        /// <summary>
        /// Returns a WebApplication with its services, middleware and endpoints in place but not
        /// started. Calling it has side effects even without Run. It changes the process working
        /// directory, replaces Log.Logger, migrates the database, clears the MigrationSource
        /// setting after a data migration and executes the one-time jobs.
        /// EnvironmentHelper.Initialize is called first, because every EnvironmentHelper property
        /// used below is read after it.
        /// </summary>
        public static WebApplication CreateWebApiApplication(string[] args)
        {
            // IMPORTANT CONFIGURATION INFORMATION
            // https://www.syncfusion.com/blogs/post/aspnetcore-webapi-download-url-upload-files-csharp
            //    Change the Default Limits of Kestrel
            //    Kestrel is a cross-platform web server for ASP.NET Core applications. There are limits set for the maximum size of the request body, maximum requests per connection, and request header limits. We have to change these limits in the Kestrel using the KestrelServerOptions. This class provides programmatic configuration of Kestrel-specific features.

            //    Kestrel provides three limits.The following are these default values:
            //    MaxConcurrentConnections = 100
            //    MaxRequestBodySize = 30000000
            //    MaxRequestLineSize = 8 * 1024

            // Init environment variables and static info
            EnvironmentHelper.Initialize(args);
            // Captured before the directory change so the startup log can report both the launch
            // directory and the directory switched to.
            var startupDirectoryCurrent = Directory.GetCurrentDirectory(); // start dir (null or unusable for servuice controller install)
            var startupDirectory = EnvironmentHelper.AssemblyPath; // executable (next to dll) filepath (set as working directory)
            // From here on, relative paths such as "Data/appsettings.json" resolve against the
            // executable's folder rather than wherever the process was launched from. In console
            // mode the content root below also comes from this directory.
            Directory.SetCurrentDirectory(startupDirectory);

            // Delete old settings in debug mode to have clean env
            if (Debugger.IsAttached && File.Exists("Data/appsettings.json"))
            {
                // Runs only while a debugger is attached. Normal starts keep the existing settings
                // file.
                File.Delete("Data/appsettings.json");
            }

            // init serilog application level          
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Verbose()
                .WriteTo.Console(LogEventLevel.Verbose, outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
                .CreateBootstrapLogger();

            // Wraps the bootstrap Serilog logger. The messages it writes are later handed to the
            // DI-configured logger through FlushTo, once the host has been built.
            var startupLogger = new Helpers.Log.StartupLogger(Log.Logger.ForContext<Program>());
            startupLogger.LogInformation($"Started with <{startupDirectoryCurrent}>, change to " +
                $"<{startupDirectory}>. vSolutionLinkPro version={AssemblyHelper.GetAssemblyVersion()}, buildDate={AssemblyHelper.GetBuildDateTime()}, Is64Bit: {Environment.Is64BitProcess}/{Environment.Is64BitOperatingSystem} (Process/OS)");

            // Every setup step from here on runs inside this try, so a failure is reported through
            // the startup logger before it propagates. The first step registers the code-page
            // encoding provider, which makes legacy code pages available through
            // Encoding.GetEncoding on .NET.
            try
            {
                //https://blog.elmah.io/the-character-0xc0-0xd1-0xd6-cannot-be-included-in-a-name-asp-net-core-3-solution/
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

                startupLogger.LogDebug($"Initializing for ({EnvironmentHelper.Environment}/{EnvironmentHelper.Platform}/{(EnvironmentHelper.ServiceHosted ? "Service-Hosted" : "Console")})...");

                // this is required in some cases: https://stackoverflow.com/questions/37371264/asp-net-core-using-iisintegration-and-urls
                var contentRoot = EnvironmentHelper.ServiceHosted
                    ? Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName)
                    : Directory.GetCurrentDirectory();
                
                // A service-hosted process takes its content root from the folder of its main
                // module. A console process uses the current directory, which already equals
                // startupDirectory after the change above.
                startupLogger.LogDebug("ContentRoot specified at " + contentRoot);

                var options = new WebApplicationOptions
                {
                    Args = args,
                    ContentRootPath = contentRoot
                };
                // The content root has to be supplied through WebApplicationOptions at creation,
                // because WebApplicationBuilder does not accept a different content root
                // afterwards.
                var builder = WebApplication.CreateBuilder(options);

                ConfigHelper.ConfigureConfigs(builder.Configuration, startupLogger);
                
                // default ASPCore settings overriden using our settings !!! but updateable during runtime
                var hostBuilder = builder.WebHost;
                var services = builder.Services;
                var configuration = builder.Configuration;

                // Switch mappings rename command-line keys. For example, passing
                // --ConnectionString "X" sets the configuration key ConnectionStrings:Default to
                // "X". Sources added later win for the same key, so the command line registered
                // after the JSON files overrides their values.
                var commandLineMappings = new Dictionary<string, string>
                {
                    // Is used in CLI with '--connection-string' (due to empty prefix and convention enabled/default)
                    { "--ConnectionString", "ConnectionStrings:Default" }
                };

                // internal settings
                builder.Configuration.AddJsonFile(Path.Combine(EnvironmentHelper.DataPath, "appsettings.json"), optional: false, reloadOnChange: true);
                // add more settings
                if (args.Contains("appsettings-env.json"))
                    builder.Configuration.AddJsonFile(Path.Combine(EnvironmentHelper.DataPath, "appsettings-env.json"), optional: false, reloadOnChange: true);
                // args.Contains compares whole arguments, so the extra file is loaded only when an
                // argument is exactly "appsettings-test.json". A path such as
                // "cfg/appsettings-test.json" would not match. Both extra files are required once
                // requested, so a missing file fails startup.
                if (args.Contains("appsettings-test.json"))
                    builder.Configuration.AddJsonFile(Path.Combine(EnvironmentHelper.DataPath, "appsettings-test.json"), optional: false, reloadOnChange: true);
                // then add CLI settings (overriding all others)
                builder.Configuration.AddCommandLine(args, commandLineMappings);

                // Only under IIS is web.config read as a configuration source. Its XML elements
                // become keys such as location:system.webServer:aspNetCore:hostingModel.
                if (EnvironmentHelper.IISHosted)
                {
                    builder.Configuration.AddXmlFile(Path.Combine(startupDirectory, "web.config")); // add webroot config (copied at app base folder)
                    // The flag becomes true only when hostingModel equals "inprocess", ignoring
                    // case. A missing key compares against null and yields false, which leads to
                    // the Kestrel branch below.
                    StaticAppInfo.UseIISIntegration = "inprocess"
                        .Equals(builder.Configuration["location:system.webServer:aspNetCore:hostingModel"],StringComparison.InvariantCultureIgnoreCase);
                }

                // These bound objects are one-time snapshots taken at startup and are not
                // refreshed when the files reload. If a section is absent, Get returns null, and a
                // later dereference such as userProvConfig.ProvisioningType throws into the outer
                // catch.
                var jsonIssuerOptions = configuration.GetSection("TokenConfig").Get<JwtIssuerOptions>();
                var deviceMgmtConfig = configuration.GetSection("DeviceManagement").Get<DeviceManagementConfig>();
                var connectionStrings = configuration.GetSection("ConnectionStrings").Get<ConnectionStringsConfig>();
                var hostingConfig = configuration.GetSection("Hosting").Get<HostingConfig>();
                var userProvConfig = configuration.GetSection("UserProvisioning").Get<UserProvisioningConfig>();

                // Setup options pattern - https://www.syncfusion.com/blogs/post/aspnetcore-webapi-download-url-upload-files-csharp
                //               (kestrel options update removed in .net core 6 -> by https://github.com/dotnet/aspnetcore/issues/43310 -> https://github.com/dotnet/aspnetcore/pull/43166)
                KestrelServerOptions kestrelOptions = null;
                // Exactly one hosting mode is configured. Under in-process IIS the Kestrel
                // callback is never registered, so kestrelOptions stays null.
                if (StaticAppInfo.UseIISIntegration)
                {
                    startupLogger.LogInformation("- Init: Hosted as inProcessHostingModel inside IIS");
                    hostBuilder.UseIISIntegration();
                }
                else
                {
                    startupLogger.LogInformation("- Init: Hosted within Kestrel");    
                    
                    // https://learn.microsoft.com/en-us/aspnet/core/fundamentals/servers/kestrel/options?view=aspnetcore-8.0&tabs=windows
                    hostBuilder.UseKestrel((context, options) =>
                    {
                        // Binds Kestrel endpoints from the Hosting section, with reload enabled,
                        // through the KestrelConfigSection wrapper. The body size limit on the
                        // next lines comes from the startup snapshot hostingConfig, not from the
                        // reloaded section.
                        options.Configure(new Shared.Configuration.KestrelConfigSection(context.Configuration.GetSection("Hosting")), reloadOnChange: true);
                        
                        // increase MaxRequestBodySize to allow large uploads to API
                        // small requests (< 30 MB) are uploaded to memory, whereas
                        // larger requests are saved in a file
                        // NOTE:
                        // see also https://learn.microsoft.com/en-us/aspnet/core/web-api/?view=aspnetcore-9.0#upload-files
                        // and https://learn.microsoft.com/en-us/aspnet/core/mvc/models/file-uploads?view=aspnetcore-9.0#buffered-single-file
                        options.Limits.MaxRequestBodySize = hostingConfig.MaxRequestBodySize;
                        
                        // store options for startup output
                        kestrelOptions = options;
                    });
                }

                // Windows service integration is added only when both conditions hold. Service
                // hosting on any other platform skips this call.
                if (EnvironmentHelper.ServiceHosted && EnvironmentHelper.Platform == "windows")
                {
                    // https://docs.microsoft.com/en-us/aspnet/core/host-and-deploy/windows-service?view=aspnetcore-5.0&tabs=visual-studio
                    startupLogger.LogDebug("- Init: Run as windows-service");
                    builder.Host.UseWindowsService();
                }


                startupLogger.LogInformation($"UserProvisioning: {userProvConfig.ProvisioningType}");

                // https://docs.microsoft.com/pl-pl/aspnet/core/fundamentals/configuration/options?view=aspnetcore-3.1
                services.Configure<DatabaseConfig>(configuration.GetSection("DatabaseConfig"));
                // Unlike the snapshot variables above, these registrations bind to the live
                // configuration. Consumers of IOptionsSnapshot or IOptionsMonitor therefore see
                // values from reloaded JSON files.
                services.Configure<JwtIssuerOptions>(configuration.GetSection("TokenConfig"));
                services.Configure<DeviceManagementConfig>(configuration.GetSection("DeviceManagement"));
                services.Configure<ManagementHubConfig>(configuration.GetSection("DeviceManagement:ManagementHub"));
                services.Configure<RallaRenCommunicatorConfig>(configuration.GetSection("RallaRenCommunicator"));
                services.Configure<FirmwareManagementConfig>(configuration.GetSection("FirmwareManagement"));
                services.Configure<SettingsManagementConfig>(configuration.GetSection("SettingsManagement"));
                services.Configure<CommunicationOptions>(configuration.GetSection("CommunicationOptions"));
                services.Configure<HostingConfig>(configuration.GetSection("Hosting"));
                services.Configure<MailServerConfig>(configuration.GetSection("MailServer"));
                services.Configure<ConnectionStringsConfig>(configuration.GetSection("ConnectionStrings"));
                services.Configure<DataRetentionConfig>(configuration.GetSection("DataRetention"));
                services.Configure<EventLogConfig>(configuration.GetSection("EventLog"));
                services.Configure<DataExportConfig>(configuration.GetSection("DataExport"));
                services.Configure<MaintenanceConfig>(configuration.GetSection("Maintenance"));
                services.Configure<LoggingConfig>(configuration.GetSection("Logging"));
                services.Configure<ProxyConfig>(configuration.GetSection("Proxy"));
                services.Configure<FeaturePackConfig>(configuration.GetSection("FeaturePack"));
                services.Configure<ConnectionStringsConfig>(configuration.GetSection("ConnectionStrings"));
                services.Configure<OAuthConfig>(configuration.GetSection("OAuth"));
                services.Configure<UserProvisioningConfig>(configuration.GetSection("UserProvisioning"));

                // Authentication and authorization are set up from the startup snapshots of
                // TokenConfig and UserProvisioning, so changes to those sections need a restart to
                // take effect here.
                services.AddAuth(jsonIssuerOptions, userProvConfig);
                var identityOptions = IdentityConfig.GetIdentityOptions();
                // The user, password and lockout rules are copied from
                // IdentityConfig.GetIdentityOptions, so identity validation follows that helper
                // rather than any configuration section.
                services.AddIdentityCore<ApplicationUser>(options =>
                {
                    options.User = identityOptions.User;
                    options.Password = identityOptions.Password;
                    options.Lockout = identityOptions.Lockout;
                }).AddDefaultTokenProviders();
                // TryAdd registers a service only if its type has no registration yet. A
                // registration made earlier, for example by AddAuth or AddIdentityCore, keeps
                // precedence over these. The stores are backed by MgmtToolDbContext with Guid keys
                // and are scoped, so each request gets its own store instance.
                services.TryAddScoped<IUserStore<ApplicationUser>, UserStore<ApplicationUser, ApplicationRole, MgmtToolDbContext, Guid>>();
                services.TryAddScoped<IRoleStore<ApplicationRole>, RoleStore<ApplicationRole, MgmtToolDbContext, Guid>>();
                services.TryAddScoped<IRoleClaimStore<ApplicationRole>, RoleStore<ApplicationRole, MgmtToolDbContext, Guid>>();
                services.TryAddScoped<ITokenService, TokenService>();
                services.TryAddScoped<UserManager<ApplicationUser>, UserManager<ApplicationUser>>();
                services.TryAddScoped<RoleManager<ApplicationRole>, RoleManager<ApplicationRole>>();
                services.TryAddScoped<SignInManager<ApplicationUser>, SignInManager<ApplicationUser>>();

                services.AddHttpContextAccessor();

                // Generic & Shared Services

                if (deviceMgmtConfig.UseMock)
                {
                    // UseMock is read once at startup. Switching between the mock and the real
                    // discovery implementation therefore requires a restart.
                    services.TryAddSingleton<IDeviceDiscovery, DeviceDiscoveryMock>();
                }
                else
                {
                    services.TryAddSingleton<IDeviceDiscovery, DeviceDiscovery2>();
                }

                // cache service for temporary data
                // - splitted into two services (same as DeviceService)
                services.TryAddSingleton<SharedCache>();
                // The factory resolves the concrete SharedCache singleton. Code that asks for
                // ISharedCache and code that asks for SharedCache both receive one shared instance
                // instead of two separate caches.
                services.TryAddSingleton<ISharedCache>(x => x.GetService<SharedCache>());

                services.TryAddSingleton<IUpdateService, UpdateService>();

                // Support services
                services.AddFirmwareServices();
                services.TryAddSingleton<IFeaturePackService, FeaturePackService>();
                services.TryAddSingleton<FWConfigXmlParser>();
                services.TryAddSingleton<FWFileWgzParser>();
                services.TryAddSingleton<FWFileRaucParser>();
                services.TryAddSingleton<IFwDownloadReporter, FwDownloadReporter>();

                // Support Web UI
                services.TryAddSingleton<IWebUiService, Services.Firmware.WebUiService>();                

                // Device service(s)
                services.TryAddSingleton<IDeviceService, DeviceService>();
                services.TryAddSingleton<IDeviceStateService, DeviceStateService>();
                services.TryAddSingleton<IDeviceTypeService, DeviceTypeService>();
                
                // DeviceManagementService (Background Service)
                services.AddHostedService<ServiceManager>();

                // Discovery Service
                services.AddHostedService<DeviceDiscoveryHost>();
                // Hosted services are started in the order they are registered. ServiceManager
                // therefore starts before DeviceDiscoveryHost and DhcpHostedService, and those
                // start before the hosted services registered further down.
                services.AddHostedService<DhcpHostedService>();

                services.TryAddSingleton<IDeviceChangeBroker, DeviceChangeBroker>();

                // This is the implementation of the client components handling each vendor
                services.TryAddSingleton<IDeviceFactory, DeviceFactory>();

                // RallaRenCommunicator is the main handler for incoming / outgoing requests

                services.TryAddSingleton<IRallaRenCommunicator, RallaRenCommunicator>();

                // The communicator, command factory and Commands are singletons. They share one
                // instance across all requests and background services for the lifetime of the
                // host.
                services.TryAddSingleton<IDeviceCommunicatorFactory, DeviceCommunicatorFactory>();

                services.TryAddSingleton<IRallaRenCommandFactory, RallaRenCommandFactory>();

                // Commands need access to RallaRenCommunicator to be able to talk
                // to the devices
                services.TryAddSingleton<Commands, Commands>();

                // Scoped services such as the action delegator and the tenant services live for
                // one request. A singleton or hosted service has to create a scope to use them.
                services.TryAddScoped<IActionDelegator, ActionDelegator>();
                services.TryAddScoped<ITenantService, TokenTenantService>();
                services.TryAddScoped<ITenantDataService, TenantDataService>();
                services.TryAddTransient<IDeviceMetaService, DeviceMetaService>();
                services.TryAddSingleton<IMacListParser, MacListParser>();
                services.TryAddSingleton<ICryptoService, CryptoService>();
                services.TryAddSingleton<ISettingsFileService, SettingsFileService>();
                services.TryAddSingleton<IDeviceSettingsCache, DeviceSettingsCache>();
                services.TryAddScoped<IDeviceSettingsService, DeviceSettingsService>();
                services.TryAddScoped<ISettingsPersistenceService, SettingsPersistenceService>();

                // thread handling
                services.TryAddSingleton<ThreadHelper, ThreadHelper>();
                services.TryAddSingleton<ICommunicationFactory, CommunicationFactory>();


                // add static info retrievers
                services.AddStaticInfoRetrievers();

                // add connected device data providers
                services.AddConnectedDeviceDataProviders();

                // add email clients
                services.AddEmailClients();

                // add action processors
                services.RegisterActionProcessors();

                // OLD FW UPDATER (DEPRECATED) -------------------------
                services.TryAddTransient<IFWUpdateWorkerDeprecated, FWUpdateWorker>();

                // NEW FW UPDATER -------------------------------------
                // ----------------- Firmware Update Service --------------
                services.TryAddScoped<IFwUpdateFactory, FwUpdateFactory>();
                // Transient registrations give every resolve a fresh updater instance, so
                // per-update state is not shared between concurrent firmware updates.
                services.TryAddTransient<CBUpdate>();
                services.TryAddTransient<VZUpdate>();
                services.TryAddTransient<VZ2Update>();
                services.TryAddSingleton<ILogfileService, LogfileService>();
                
                services.TryAddSingleton<IEntityChangedBroker, EntityChangedBroker>();
                services.TryAddSingleton<IHostManager, HostManager>();

                services.TryAddSingleton<IEventQueue, EventQueue>();
                services.TryAddSingleton<IEventCounter, EventCounter>();
                services.TryAddScoped<IEventLogger, EventLogger>();
                // The event queue and counter are singletons shared with the hosted
                // EventLogService. The scoped IEventLogger is created once per request or scope.
                services.AddHostedService<EventLogService>();

                services.TryAddScoped<IUserRoleValidator, UserRoleValidator>();

                services.TryAddSingleton<ILifetimeService, LifetimeService>();

                // The storage provider comes from the connectionStrings snapshot taken at startup.
                // The Development flag is passed through so the extension can vary its setup by
                // environment.
                services.AddEntityFramework(connectionStrings, builder.Environment.IsDevelopment());
                // Register the HTTPs redirection service if HTTPs offloading is configured.
                // This does NOT mean that Kestrel opens an HTTPs endpoint - that is configured on Kestrel itself.
                // Rather, it means that we tell the consumer of our API that if it tries to communicate
                // over HTTP, it should switch to HTTPs.

                services
                    .AddControllers(o =>
                    {
                        // The global filter marks every controller response as not storable and
                        // not cacheable, so browsers and proxies do not keep API results.
                        o.Filters.Add(new ResponseCacheAttribute
                        {
                            NoStore = true,
                            Location = ResponseCacheLocation.None,
                        });
                    })
                    .AddApplicationPart(typeof(Program).Assembly);

                // The two filters modify every generated Swagger document and operation. The JSON
                // is served only when EnableSwagger is true at request time.
                services.AddSwaggerGen(gen =>
                {
                    gen.DocumentFilter<ToLowerDocumentFilter>();
                    gen.OperationFilter<OperationIdFilter>();
                });

                // Register Task Scheduler Service & Task Executor ( + Runners )

                services.TryAddSingleton<ITaskPlanner, TaskPlanner>();
                services.AddHostedService<ScheduledTaskExecutor>();
                // Task runners are transient, so each scheduled task execution resolves its own
                // runner instance.
                services.AddTransient<RebootTaskRunner>();
                services.AddTransient<PowerUpTaskRunner>();
                services.AddTransient<PowerDownTaskRunner>();
                services.AddTransient<SettingsBackupTaskRunner>();
                services.AddTransient<FirmwareUpdateTaskRunner>();
                services.AddTransient<UploadSettingsTemplateRunner>();

                //Register AdminMessage handler service (async)
                services.TryAddSingleton<IAdminMessageDelegator, AdminMessageDelegator>();
                services.AddHostedService<AdminMessageService>();

                // Register the health check monitoring service which periodically checks the online state of each device and updates prepared firmware jobs failed
                services.TryAddSingleton<IDeviceHealthReporter, DeviceHealthReporter>();
                // The health reporter singleton is shared between the hosted HealthCheckService
                // and any other consumer.
                services.AddHostedService<HealthCheckService>();

                services.TryAddSingleton<IHubClientInfoProvider, HubClientInfoProvider>();

                // register AppSettingsWatcher to update settings on web-ui on changes (caused by editing the file on disk)
                services.TryAddSingleton<IAppSettingsWatcher, AppSettingsWatcher>();

                services.TryAddSingleton<ICommandTagService, CommandTagService>();

                // register push service for web-ui
                services.TryAddSingleton<IPushService, PushService>();

                // Increase default multipart form body limits (size limit per form value) to allow
                // larger file uplaods (JSON attachments in device import process).
                // https://stackoverflow.com/questions/46139728/asp-net-core-increase-upload-limit
                // https://stackoverflow.com/questions/36942149/cant-change-maxjsonlength-in-asp-net-core
                services.Configure<FormOptions>(x =>
                {
                    // Raises the per-value and multipart body limits to int.MaxValue bytes,
                    // roughly 2 GB. Kestrel's MaxRequestBodySize still applies on top of these
                    // limits.
                    x.ValueLengthLimit = int.MaxValue;
                    x.MultipartBodyLengthLimit = int.MaxValue;
                });

                // Add SingalR (only used for web application)
                services.AddSignalR(options =>
                {
                    // With detailed errors enabled, SignalR sends exception messages from hub
                    // methods to the connected web clients.
                    options.EnableDetailedErrors = true;
                });

                if (hostingConfig.UseHttps)
                {
                    // port configuration: https://stackoverflow.com/questions/40410643/changing-port-in-asp-net-core
                    services.AddHttpsRedirection(options =>
                    {
                        // Redirects point to hostingConfig.HttpsPort from the startup snapshot, so
                        // changing the port in the file needs a restart to affect redirects.
                        options.HttpsPort = hostingConfig.HttpsPort;
                            // 308 keeps he HTTP-Method used on the called resource (e.g. POST).
                            // 301 allows to change it to GET.
                        options.RedirectStatusCode = StatusCodes.Status308PermanentRedirect;
                    });                
                }

                // Register Job Scheduler
                services.AddOneTimeConfigJobs();
                // These registrations supply the jobs that IJobService.ExecuteOneTimeJobs runs
                // after the database migration further down.
                services.AddOneTimeDalJobs();

                // Register new web-socket server (for assets)
                services.AddWebSocketService();

                // add hosted services for web-socket notification
                services.AddHostedService<OnboardingNotifier>();
                // The notifiers push onboarding and event log changes to web-socket clients, and
                // they run alongside the other hosted services.
                services.AddHostedService<EventLogNotifier>();

                // add background service to delete clusters
                services.AddHostedService<DeviceCleanupService>();

                // register cron job service (daily log file deletion)
                services.AddHostedService<CronJobService>();
                // AddSingleton is used instead of TryAddSingleton because TryAdd would drop the
                // second ICronJob registration. Resolving IEnumerable<ICronJob> yields both
                // BackupJob and DailyLogJob.
                services.AddSingleton<ICronJob, BackupJob>();
                services.AddSingleton<ICronJob, DailyLogJob>();

                // Register FPMgmt services
                services.TryAddScoped<IFpMgmtHttpClient, FpMgmtHttpClient>();
                services.TryAddScoped<IAuthService, AuthService>();

                services.AddSystemChecks();

                services.AddLicensing();

                services.AddMapper();

                // Build up Serilog meanwhile configured from appsettings || Serilog..,
                builder.Host.UseSerilog((context, services, configuration) =>
                    configuration.ReadFrom
                        .Configuration(context.Configuration)
                        .ReadFrom.Services(services)
                    , preserveStaticLogger: false, writeToProviders: false); // don't dispose serilog as static instance, don't add other loggers in native .net core design

                // After Build the service collection is fixed, so every registration has to happen
                // above this point.
                var app = builder.Build();

                // log all startup messages
                var scope = app.Services.CreateScope();
                // This scope is created once and used for the remaining startup work. Services
                // resolved from it, including the DbContext and the WebSocket handler, are held
                // for the life of the application.
                var provider = scope.ServiceProvider;
                var logger = provider.GetRequiredService<ILogger<Program>>();
                // Called only after the host is built, because only then is the Serilog-backed
                // ILogger<Program> from configuration available.
                startupLogger.FlushTo(logger);
                // kestrelOptions is set only inside the Kestrel callback. It is null under
                // in-process IIS hosting, and in that case no limits are written.
                if (kestrelOptions != null)
                {
                    // write kestrel information to log
                    startupLogger.LogDebug($"- Init: Kestrel options: ");
                    startupLogger.LogDebug($"-- KeepAliveTimeout: {kestrelOptions.Limits.KeepAliveTimeout}");
                    startupLogger.LogDebug($"-- MaxConcurrentConnections: {kestrelOptions.Limits.MaxConcurrentConnections}");
                    startupLogger.LogDebug($"-- MaxConcurrentUpgradedConnections: {kestrelOptions.Limits.MaxConcurrentUpgradedConnections}");
                    startupLogger.LogDebug($"-- MaxRequestBodySize: {kestrelOptions.Limits.MaxRequestBodySize}");
                    startupLogger.LogDebug($"-- MaxRequestBufferSize: {kestrelOptions.Limits.MaxRequestBufferSize}");
                    startupLogger.LogDebug($"-- MaxRequestHeaderCount: {kestrelOptions.Limits.MaxRequestHeaderCount}");
                    startupLogger.LogDebug($"-- MaxRequestHeadersTotalSize: {kestrelOptions.Limits.MaxRequestHeadersTotalSize}");
                    startupLogger.LogDebug($"-- MaxRequestLineSize: {kestrelOptions.Limits.MaxRequestLineSize}");
                    startupLogger.LogDebug($"-- MaxResponseBufferSize: {kestrelOptions.Limits.MaxResponseBufferSize}");
                    startupLogger.LogDebug($"-- MinRequestBodyDataRate: {kestrelOptions.Limits.MinRequestBodyDataRate.BytesPerSecond}");
                    startupLogger.LogDebug($"-- MinResponseDataRate: {kestrelOptions.Limits.MinResponseDataRate.BytesPerSecond}");
                    startupLogger.LogDebug($"-- RequestHeadersTimeout: {kestrelOptions.Limits.RequestHeadersTimeout}");
                }

                // setup self log for serilog, required?
                Serilog.Debugging.SelfLog.Enable(msg =>
                {
                    try
                    {
                        // Serilog's internal diagnostics are appended to a file under the system
                        // temp folder. Any exception while writing is caught and discarded, so a
                        // failing self-log write never reaches Serilog.
                        var tempPath = Path.Combine(Path.GetTempPath(), "LorviRio");
                        Directory.CreateDirectory(tempPath);
                        File.AppendAllText(Path.Combine(tempPath, "vLinkPro-selflog.log"), msg);
                    }
                    catch (Exception)
                    {
                    }
                });

                // Shutdown cleanup for depending tasks which could prevent to "run dry"
                var lifetimeService = provider.GetRequiredService<ILifetimeService>();
                // On shutdown, LifetimeService is stopped first and the Serilog logger is flushed
                // afterwards. Messages logged while stopping are therefore still written.
                app.Lifetime.ApplicationStopping.Register(() =>
                {
                    lifetimeService.Stop();
                    // Close and flush the log (can't be done via using)
                    Log.CloseAndFlush();
                });

                // help to "fast close" DPM
                app.Lifetime.ApplicationStarted.Register(() =>
                {
                    // Records the UTC time at which the host finished starting. The value is kept
                    // in static state for other code to read.
                    StaticAppInfo.BootstrapFinishedUtc = DateTime.UtcNow;
                });

                // The context comes from the startup scope, and the migration work below runs
                // synchronously before any request is served.
                var dbContext = provider.GetRequiredService<MgmtToolDbContext>();
                MigrationHelper.GetMigrationInfo(dbContext, out var appliedMigrations, out var pendingMigrations);
                logger.LogInformation("Configured-DB: " + connectionStrings.StorageType.ToString());
                // At most five entries of appliedMigrations are logged, in the order
                // GetMigrationInfo returns them.
                logger.LogInformation($"Last <5> Migrations: " + string.Join(",", appliedMigrations.Take(5)));
                if (pendingMigrations.Any())
                {
                     // Only lists the pending migrations. They are actually applied by
                     // Database.Migrate below.
                     logger.LogInformation("Executing Migrations: " + string.Join(",", pendingMigrations));
                }
                
                // ensure database exists and handle migration and data-migration
                dbContext.Database.Migrate();
                // GetService returns null when no IDataMigrationService is registered, and in that
                // case the data migration step is skipped entirely.
                var dataMigration = provider.GetService<LorviRio.MgmtTool.Shared.Services.IDataMigrationService>();
                if (dataMigration != null)
                {
                    try
                    {
                        // run data migration => KISSDefaults -> ApplicationDefaults
                        logger.LogInformation("Data migration: Start ...");
                        // Runs after Database.Migrate, so the target schema already exists when
                        // data is copied into it.
                        dataMigration.Migrate();

                        // remove migration source entry in appsettings
                        logger.LogInformation("Data migration: Reset 'MigrationSource' in appsettings ...");
                        // After a successful migration, MigrationSource is emptied and written
                        // back to appsettings. This clearing happens only when Migrate did not
                        // throw.
                        var appSettings = ConfigHelper.GetAppSettings();
                        appSettings.ConnectionStrings.MigrationSource = "";
                        ConfigHelper.SetAppSettings(appSettings, startupLogger);
                    }
                    catch (Exception ex)
                    {
                        // The message template fills {migrationSource} with the literal
                        // "MigrationSource". The rethrow aborts startup through the outer catch,
                        // so the application never runs on a partially migrated database.
                        logger.LogError(ex, "Unexpected error in data migration. See message details to probably resolve it. If problems remain on next startup, remove {migrationSource} node. If target database was half created, clear it before next attempt.", "MigrationSource");
                        throw;
                    }
                }
                
                var jobService = provider.GetRequiredService<IJobService>();
                // Executed after the schema and data migrations, so the one-time jobs run against
                // the updated database and before any request is accepted.
                jobService.ExecuteOneTimeJobs();

                if (hostingConfig.UseHttps)
                {
                    // HSTS headers are sent only outside the Development environment, so local
                    // development hosts are not pinned to HTTPS in browsers.
                    if (!app.Environment.IsDevelopment())
                    {
                        // https://docs.microsoft.com/en-us/aspnet/core/security/enforcing-ssl?view=aspnetcore-5.0&tabs=visual-studio#http-strict-transport-security-protocol-hsts
                        // NOTE: the management hub must not enforce SSL.
                        // https://developers.google.com/web/fundamentals/security/encrypt-in-transit/enable-https#use_hsts
                        app.UseHsts();
                    }

                    // The UseWhen branch rejoins the main pipeline afterwards. Every request
                    // except those under the management hub WebSocket path is redirected to HTTPS.
                    // For example, /mgmt-hub-path/... stays on HTTP, while /api/devices is
                    // redirected with status 308.
                    app.UseWhen(
                        context => !context.Request.Path.StartsWithSegments(ManagementHubConst.WEBSOCKET_PATH),
                        redirectBuilder => redirectBuilder.UseHttpsRedirection());
                }

                // map the WebSocket handler to be invoked on certain routes
                app.UseWhen(
                    context =>
                        context.RequestServices
                            .GetRequiredService<IOptionsSnapshot<DeviceManagementConfig>>().Value
                            ?.UseManagementHub == true,
                    appBuilder =>
                    {
                        // The predicate reads UseManagementHub from IOptionsSnapshot on every
                        // request, so toggling it in the reloadable settings takes effect without
                        // a restart. KeepAliveInterval is taken from the startup snapshot, in
                        // seconds. For example, a KeepAliveTimeout of 30 gives a 30-second ping
                        // interval.
                        appBuilder.UseWebSockets(new WebSocketOptions
                        {
                            KeepAliveInterval = TimeSpan.FromSeconds(deviceMgmtConfig.ManagementHub.KeepAliveTimeout)
                        });

                        // The handler is resolved once, from the startup scope, while the pipeline
                        // is being built, and that instance serves every hub connection.
                        appBuilder.MapWebSocketManager(at: ManagementHubConst.WEBSOCKET_PATH,
                            handler: provider.GetService<ManagementHub>());
                    });

                // EnableSwagger is evaluated per request, so the Swagger JSON and UI can be
                // switched on or off by editing the settings file.
                app.UseWhen(
                    context =>
                        context.RequestServices
                            .GetRequiredService<IOptionsSnapshot<HostingConfig>>().Value
                            ?.EnableSwagger == true,
                    builder =>
                    {
                        // WvApi/swagger/index.html
                        builder.UseSwagger();
                        builder.UseSwaggerUI(c =>
                        {
                            c.SwaggerEndpoint("/swagger/v1/swagger.json", "LorviRio.vSolutionLinkPro.API v1");
                        });
                    });

                // Runs before routing, static files and authentication, so it sees every request
                // that is not handled by the branches above.
                app.UseMiddleware<HostedUiMiddleware>();

                // use default files (html/ng app static files)
                app.UseRouting();
                // UseDefaultFiles only rewrites a directory request such as "/" to "/index.html".
                // It must come before UseStaticFiles, which then serves the rewritten file.
                app.UseDefaultFiles();
                app.UseStaticFiles(new StaticFileOptions
                {
                    OnPrepareResponse = ctx =>
                    {
                        var path = ctx.Context.Request.Path.Value;
                        if (CacheControlExtensions.IsReloadRequired(path))
                        {
                            // Files for which IsReloadRequired returns true are sent with
                            // no-store,no-cache, so clients fetch them again on every load. Other
                            // static files keep the default caching headers.
                            ctx.Context.Response.Headers[HeaderNames.CacheControl] = "no-store,no-cache";
                        }
                    },
                });

                app.UseAuthentication();

                // Authentication has to run before authorization so the policies can evaluate the
                // user identity it sets on the request.
                app.UseAuthorization();
                

                // Requests always hit UseAuthentication the first time. If the user is authenticated,
                // they'll be authenticated once on every request for the life of the application
                // (or until auth is explicitly revoked by the user).

                app.MapControllers();

                // The SignalR hub for the web application is mapped on a fixed path, next to the
                // controller routes.
                app.MapHub<WebAppHub>("/signalr/devicedata");

                // must be placed after application endpoints configuration, to avoid blocking the application endpoints
                app.MapFallback("api/{*path}", context =>
                {
                    // Unmatched api/... paths get a plain 404 instead of falling through to
                    // index.html. For example, GET /api/unknown returns 404.
                    context.Response.StatusCode = StatusCodes.Status404NotFound;
                    return Task.CompletedTask;
                });

                // must be placed after application endpoints configuration, to avoid blocking the application endpoints
                app.MapFallback("mgmt/{*path}", context =>
                {
                    // mgmt/... paths are treated the same way as api/... paths, so a wrong
                    // management URL returns 404 rather than the web app's HTML.
                    context.Response.StatusCode = StatusCodes.Status404NotFound;
                    return Task.CompletedTask;
                });

                // This fallback has the lowest priority of all endpoints. Client-side routes such
                // as /devices/list receive index.html so the single-page app can handle them.
                app.MapFallbackToFile("index.html");

                // Because UseRouting is called explicitly, WebApplication appends endpoint
                // execution at the end of the pipeline. This middleware therefore still runs
                // before the matched endpoint executes.
                app.UseMiddleware<ErrorHandlingMiddleware>();

                return app;
            }
            catch (Exception ex)
            {
                // The startup logger is used here because the failure may occur before the host
                // and its configured logger exist. The exception is rethrown so Main terminates.
                startupLogger.LogFatal("Stopped program because of exception: " + ex.ToString());
                throw;
            }
        }
    }
}
