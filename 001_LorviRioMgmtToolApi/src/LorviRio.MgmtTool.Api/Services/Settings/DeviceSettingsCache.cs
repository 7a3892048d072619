/*
 * Keeps an in-memory copy of the device settings catalogue, loaded from the database once when the
 * cache is built. The constructor opens its own DI scope to get a unit of work. It reads every
 * setting with its group, takes the first group row as the tree root and flattens that tree into
 * one group per type. The query methods then serve from these fields without going back to the
 * database.
 */
using System.Collections.Generic;
using System.Linq;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

using LorviRio.MgmtTool.Api.Helpers;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Dal;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Shared;

namespace LorviRio.MgmtTool.Api.Services.Settings;

public class DeviceSettingsCache : IDeviceSettingsCache
{
    private readonly List<DeviceSetting> _deviceSettings;
    private readonly DeviceSettingsGroup _deviceSettingsGroup;
    private readonly List<DeviceSettingsGroup> _groups;
    private readonly ILogger _logger;

    public DeviceSettingsCache(IServiceScopeFactory scopeFactory, ILogger<DeviceSettingsCache> logger)
    {
        _logger = logger;
        using (var scope = scopeFactory.CreateScope())
        {
            var unitOfWork = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();

            // Group and its supported device types are loaded eagerly because both
            // GetDeviceSettings overloads read x.Group long after the scope is disposed.
            _deviceSettings = unitOfWork.GetRepository<DeviceSetting>()
                .GetAll(false,
                    settings => settings
                        .Include(s => s.Group)
                        .ThenInclude(x => x.SupportedDeviceTypes)
                )
                .ToList();

            _deviceSettingsGroup = unitOfWork.GetRepository<DeviceSettingsGroup>()
                .GetAll(false,
                    entry => entry
                        .Include(subentry => subentry.ChildGroups)
                        .Include(subentry => subentry.SupportedDeviceTypes)
                        .ThenInclude(subentry => subentry.Type)
                )
                .FirstOrDefault();

            // Keyed by group type, so only the first group met for each type during traversal is
            // kept and later groups of the same type are skipped.
            var groups = new Dictionary<DeviceSettingsGroupType, DeviceSettingsGroup>();
            _deviceSettingsGroup.DeepTraverse(g =>
            {
                if (!groups.ContainsKey(g.Type)) groups.Add(g.Type, g);

                return false;
            });
            _groups = groups.Values.ToList();
        }
    }

    public DeviceSettingsGroup GetSettingsTree()
    {
        return _deviceSettingsGroup.CopyTree();
    }

    /// <summary>
    ///     Get all groups excluding their tree-structure
    /// </summary>
    /// <returns></returns>
    public List<DeviceSettingsGroup> GetSettingsGroups()
    {
        // Hands out the cached list instance itself, so a caller that mutates it changes what
        // every later caller sees.
        return _groups;
    }

    public List<DeviceSetting> GetDeviceSettings(DeviceSettingsGroupType[]? types = null)
    {
        if (types != null)
            return _deviceSettings.Where(e => types.Contains(e.Group.Type)).ToList();

        return _deviceSettings;
    }

    public List<DeviceSetting> GetDeviceSettings(int deviceTypeId, string fw, CBFeaturePack featurePack, string model)
    {
        // check also proper fw
        return _deviceSettings
            .Where(x => x.Group.IsSupported(deviceTypeId, fw, featurePack, model) && x.IsSupported(fw)).ToList();
    }
}
