/*
 * Registers the data-access layer's one-time jobs with a Microsoft.Extensions.DependencyInjection
 * container. One extension method adds a transient IJobService unless one is already registered.
 * It then appends each job class as another transient implementation of OneTimeJob. A consumer
 * resolving IEnumerable<OneTimeJob> therefore gets a new instance of every job, in the order they
 * are listed here.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using LorviRio.MgmtTool.Dal.Interfaces;
using LorviRio.MgmtTool.Dal.Services;

namespace LorviRio.MgmtTool.Dal.Jobs;

public static class JobRegistration
{
    /// <summary>
    /// Extension on IServiceCollection, so a host calls services.AddOneTimeDalJobs() while it
    /// builds its container. The call only records registrations; no job is created or run here.
    /// </summary>
    public static void AddOneTimeDalJobs(this IServiceCollection services)
    {
        // TryAddTransient does nothing if any IJobService registration already exists. A host can
        // register its own IJobService before calling this method, and that one is kept, not
        // JobService.
        services.TryAddTransient<IJobService, JobService>();
        // AddTransient appends rather than replaces. If this method is called twice, every
        // OneTimeJob is registered twice and an enumeration yields 128 instances instead of 64,
        // while IJobService stays single because of the TryAdd above. Each resolution builds a
        // fresh job instance.
        services.AddTransient<OneTimeJob, InitialData>();
        services.AddTransient<OneTimeJob, SettingDynamicMirroringPin>();
        services.AddTransient<OneTimeJob, CapabilityWakeOnLan>();
        services.AddTransient<OneTimeJob, SettingPIPStreamInput>();
        services.AddTransient<OneTimeJob, SettingvMatrixExternalTemplateChange>();
        services.AddTransient<OneTimeJob, SettingTLSConnection>();
        services.AddTransient<OneTimeJob, AddVZUHDandCynapPureProDeviceTypes>();
        services.AddTransient<OneTimeJob, AddPureProSelectableTemplatesSupport>();
        services.AddTransient<OneTimeJob, RallaRenVersionJob>();
        services.AddTransient<OneTimeJob, SettingsFW1_36>();
        services.AddTransient<OneTimeJob, SettingsFW1_36j>();
        services.AddTransient<OneTimeJob, ScheduledTaskWeekdayFix>();
        services.AddTransient<OneTimeJob, CapabilityBoxReplacement>();
        services.AddTransient<OneTimeJob, RemoveObsoleteDeviceTypes>();
        services.AddTransient<OneTimeJob, UpdateConfigXmlUrl>();
        services.AddTransient<OneTimeJob, SettingsFW1_38>();
        services.AddTransient<OneTimeJob, RemoveObsoleteDeviceTypesPart2>();
        services.AddTransient<OneTimeJob, SettingsFW1_40>();
        services.AddTransient<OneTimeJob, SettingsFW1_40i>();
        services.AddTransient<OneTimeJob, SettingsFW1_42c>();
        services.AddTransient<OneTimeJob, IncludeNetworkSettings>();
        services.AddTransient<OneTimeJob, SettingsFW1_44>();
        services.AddTransient<OneTimeJob, WlanCountry>();
        services.AddTransient<OneTimeJob, CapabilityFeaturePackHandling>();
        services.AddTransient<OneTimeJob, AddCynapCoreProDeviceTypes>();
        services.AddTransient<OneTimeJob, AddCoreProSelectableTemplatesSupport>();
        services.AddTransient<OneTimeJob, PartnerPortalType>();
        services.AddTransient<OneTimeJob, SettingsFW1_46>();
        services.AddTransient<OneTimeJob, ConsolidateHardcodedProperties>();
        services.AddTransient<OneTimeJob, AddPF1SelectableTemplatesSupport>();
        services.AddTransient<OneTimeJob, Add_CPR_CBR_VZ3neouhd_VZ8neouhd>();
        services.AddTransient<OneTimeJob, AddSettingsManagementClaim>();
        services.AddTransient<OneTimeJob, SettingsFW1_48>();
        services.AddTransient<OneTimeJob, PF4SettingsTemplates>();
        services.AddTransient<OneTimeJob, SettingsFW1_50>();
        services.AddTransient<OneTimeJob, SettingsFW1_52>();
        services.AddTransient<OneTimeJob, SupportCPM>();
        services.AddTransient<OneTimeJob, AddDeviceRegistrationClaim>();
        services.AddTransient<OneTimeJob, SettingsFW1_54>();
        services.AddTransient<OneTimeJob, DeviceSettingRegardingFwVersions>();
        services.AddTransient<OneTimeJob, SettingsFW1_56>();
        services.AddTransient<OneTimeJob, SettingsFW1_58>();
        services.AddTransient<OneTimeJob, SettingsFW1_58b>();
        services.AddTransient<OneTimeJob, ConcurrencyToken>();
        services.AddTransient<OneTimeJob, Add_VZ2UHD_CVB>();
        services.AddTransient<OneTimeJob, AddEventlogManagementClaim>();
        services.AddTransient<OneTimeJob, SettingsFW1_60c>();
        services.AddTransient<OneTimeJob, SettingsFW1_62>();
        services.AddTransient<OneTimeJob, SettingsFW1_62Fix>();
        services.AddTransient<OneTimeJob, MigrateTemplatesToDb>();
        services.AddTransient<OneTimeJob, DeleteTemplates>();
        services.AddTransient<OneTimeJob, MigrateEventLogNotificationSettings>();
        services.AddTransient<OneTimeJob, VZ2LanInterfaces>();
        services.AddTransient<OneTimeJob, SettingsFW1_63>();
        services.AddTransient<OneTimeJob, VZ2Logfile>();
        services.AddTransient<OneTimeJob, SettingsFW1_68>();
        services.AddTransient<OneTimeJob, DeactivateTemplatesOnCVB>();
        services.AddTransient<OneTimeJob, DeactivateBackupReplaceOnCVB>();
        services.AddTransient<OneTimeJob, SettingsFW1_70>();
        services.AddTransient<OneTimeJob, ConnectRolesWithUnassignedTenant>();
        services.AddTransient<OneTimeJob, UseDefaultPW>();
        // The enumeration follows this list from top to bottom, so a new job added after this line
        // comes out last. Resolving a single OneTimeJob, not the collection, returns the most
        // recent registration, which is currently SettingsFW1_74.
        services.AddTransient<OneTimeJob, SettingsFW1_74>();
    }
}
