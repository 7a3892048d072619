using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Dal.Jobs;

/// <summary>
/// Data job that runs exactly once per database (see JobService); identified by its <see cref="JobId"/>
/// </summary>
public abstract class OneTimeJob
{
    protected readonly ILogger _logger;

    protected OneTimeJob(ILogger logger)
    {
        _logger = logger;
    }

    public abstract Guid JobId { get; }

    public abstract DateTime DateOfCoding { get; }

    protected abstract void DoWork(IUnitOfWork unitOfWork);

    public void Execute(IUnitOfWork unitOfWork)
    {
        DoWork(unitOfWork);
    }

    /// <summary>
    /// Lets the target device type support every settings group the source device type supports (with the same restrictions)
    /// </summary>
    /// <param name="excludedGroups">Groups not to copy</param>
    /// <param name="requiredFWVersion">Required firmware version for the target type, null to keep the source's</param>
    protected void CopySettingsGroups(DeviceType source, DeviceType target, IUnitOfWork unitOfWork,
        List<DeviceSettingsGroupType> excludedGroups = null, string requiredFWVersion = null)
    {
        var groups = unitOfWork.GetRepository<DeviceSettingsGroup>().GetAll(include: q => q.Include(g => g.SupportedDeviceTypes));

        foreach (var group in groups.Where(g => excludedGroups == null || !excludedGroups.Contains(g.Type)))
        {
            var sourceSupport = group.SupportedDeviceTypes?.FirstOrDefault(x => x.TypeId == source.Id);
            if (sourceSupport == null || group.SupportedDeviceTypes.Any(x => x.Type == target || (target.Id != 0 && x.TypeId == target.Id)))
            {
                continue;
            }

            var copy = CopySupport(sourceSupport, group);
            copy.Type = target;
            copy.RequiredFWVersion = requiredFWVersion ?? sourceSupport.RequiredFWVersion;
            group.SupportedDeviceTypes.Add(copy);
        }
        _logger.LogInformation("Copied settings groups of device type {source} to {target}", source.Type, target.Type);
    }

    /// <summary>
    /// Moves the settings and the device type support of the given groups into another group and deletes them
    /// </summary>
    protected void MergeGroups(IUnitOfWork unitOfWork, DeviceSettingsGroupType[] fromGroups, DeviceSettingsGroupType toGroup)
    {
        var groupRepo = unitOfWork.GetRepository<DeviceSettingsGroup>();
        var target = groupRepo.Find(x => x.Type == toGroup, include: q => q.Include(x => x.Settings).Include(x => x.SupportedDeviceTypes));
        if (target == null)
        {
            _logger.LogWarning("Settings group {group} not found, nothing merged", toGroup);
            return;
        }
        target.Settings ??= new List<DeviceSetting>();
        target.SupportedDeviceTypes ??= new List<DeviceSettingsGroupDeviceType>();

        foreach (var fromGroup in fromGroups)
        {
            var source = groupRepo.Find(x => x.Type == fromGroup, include: q => q.Include(x => x.Settings).Include(x => x.SupportedDeviceTypes));
            if (source == null)
            {
                continue;
            }

            foreach (var setting in source.Settings?.ToList() ?? [])
            {
                source.Settings.Remove(setting);
                setting.Group = target;
                target.Settings.Add(setting);
            }

            foreach (var support in source.SupportedDeviceTypes?.ToList() ?? [])
            {
                if (!target.SupportedDeviceTypes.Any(x => x.TypeId == support.TypeId))
                {
                    var copy = CopySupport(support, target);
                    copy.TypeId = support.TypeId;
                    target.SupportedDeviceTypes.Add(copy);
                }
            }

            groupRepo.Delete(source);
        }
        _logger.LogInformation("Merged settings groups {from} into {to}", string.Join(", ", fromGroups), toGroup);
    }

    /// <summary>
    /// A device type's support of another group, with the same restrictions (device type left to the caller)
    /// </summary>
    private static DeviceSettingsGroupDeviceType CopySupport(DeviceSettingsGroupDeviceType support, DeviceSettingsGroup group) => new()
    {
        Group = group,
        RequiredFWVersion = support.RequiredFWVersion,
        ObsoleteSinceFWVersion = support.ObsoleteSinceFWVersion,
        RequiredFeaturePack = support.RequiredFeaturePack,
        FeaturePackRequiredSinceFWVersion = support.FeaturePackRequiredSinceFWVersion,
        FeaturePackObsoletSinceFWVersion = support.FeaturePackObsoletSinceFWVersion,
        RequiredModels = support.RequiredModels
    };
}
