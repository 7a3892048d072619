/*
 * Resolves device types from the shared cache. Init builds two lookup tables once, one of patterns
 * for exact matching and one of Regex objects for the other types, and it also picks the fallback
 * type. GetDeviceTypeForDiscovery uses only those tables, so Init must run before it. The other
 * lookups read the shared cache directly on every call. GetFirmwareGroup checks that a firmware
 * type maps to exactly one firmware group.
 */
using Microsoft.Extensions.Logging;
using System.Text.RegularExpressions;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Api.Services;

public class DeviceTypeService : MtBaseService, IDeviceTypeService
{
    /// <summary>
    /// Guards Init. Because it is static, every instance of this class shares it.
    /// </summary>
    private static readonly object lockInitObj = new();
    private Dictionary<string, DeviceType> _exactMatchingTypes;
    private Dictionary<DeviceType, Regex> _regexTypes;
    private DeviceType _fallback;
    private readonly ISharedCache _sharedCache;


    public DeviceTypeService(ILogger<DeviceTypeService> logger, IServiceScopeFactory scopeFactory, ISharedCache sharedCache) : base(logger)
    {
        _sharedCache = sharedCache;
    }

    public void Init()
    {
        lock (lockInitObj)
        {
            // A non-null table means Init has already run, so later calls return without
            // reloading.
            if (_exactMatchingTypes != null)
            {
                return;
            }

            var cache = _sharedCache.GetDeviceTypes();
            _logger.LogInformation($"<{cache.Count}> DeviceTypes found");

            _exactMatchingTypes = new Dictionary<string, DeviceType>();
            _regexTypes = new Dictionary<DeviceType, Regex>();

            //sort according to type ...
            foreach (DeviceType deviceType in cache.Where(x => !x.IsRegex))
            {
                // The table is keyed by Pattern, so two non-regex types with the same pattern make
                // Add throw, and Init stops there.
                _exactMatchingTypes.Add(deviceType.Pattern, deviceType);
            }

            foreach (DeviceType deviceType in cache.Where(x => x.IsRegex))
            {
                // Each regex is parsed once here, and an invalid pattern throws from the Regex
                // constructor.
                _regexTypes.Add(deviceType, new Regex(deviceType.Pattern));
            }

            // Only the first type flagged IsFallback is used. If there is none, lookups that use
            // the fallback return null.
            _fallback = cache.FirstOrDefault(x => x.IsFallback);
            if (_fallback == null)
            {
                _logger.LogError("No DeviceType as fallback defined!");
            }

            _logger.LogDebug($"Having <{cache.Count}> deviceTypes in cache");
        }
    }

    public DeviceType Get(int id) => _sharedCache.GetDeviceType(id);
    public DeviceType GetDeviceType(string type) => _sharedCache.GetDeviceType(type);

    public DeviceType GetDeviceTypeForDiscovery(string pattern, bool useFallback = true)
    {
        // The exact match is tried first, so an exact pattern wins over any regex that would also
        // match.
        if (_exactMatchingTypes.ContainsKey(pattern))
        {
            DeviceType deviceType = _exactMatchingTypes[pattern];
            _logger.LogTrace("DeviceType-pattern {pattern} matches exactly to {deviceType}", pattern, deviceType.Type);
            return deviceType;
        }

        DeviceType deviceTypeDefinition = null;
        // The loop stops at the first regex that matches in the dictionary's enumeration order,
        // and any later matches are ignored.
        foreach (var keyValuePair in _regexTypes)
        {
            if (keyValuePair.Value.IsMatch(pattern))
            {
                deviceTypeDefinition = keyValuePair.Key;
                _logger.LogTrace("DeviceType-pattern {pattern} matches via regex to {deviceType}", pattern, keyValuePair.Key.Type);
                break;
            }
        }

        // With useFallback false, an unmatched pattern returns null. Otherwise it returns the
        // fallback, which can itself be null.
        if (deviceTypeDefinition == null && useFallback)
        {
            _logger.LogWarning("DeviceType-pattern {pattern} does not match. Use Unknown.", pattern);
            deviceTypeDefinition = _fallback;
        }

        return deviceTypeDefinition;
    }

    public List<string> GetFirmwareTypeDeviceTypeNames(int fwType)
        => _sharedCache.GetDeviceTypes().Where(dt => dt.FWType == fwType).Select(dt => dt.DisplayName).ToList();

    public List<DeviceType> GetAll() => _sharedCache.GetDeviceTypes();

    /// <summary>
    /// Groups the device types of fwType by FWGroup. For example, two types with FWGroup 4 form one
    /// group and return 4. Types with FWGroup 4 and 7 form two groups and throw, or return -1 when
    /// throwUnknown is false.
    /// </summary>
    public int GetFirmwareGroup(int fwType, bool throwUnknown = true)
    {
        IEnumerable<IGrouping<int, DeviceType>> fwGroups = _sharedCache.GetDeviceTypes().Where(x => x.FWType == fwType).GroupBy(v => v.FWGroup);
        if (fwGroups.Count() > 1)
        {
            string fwGroupsString = string.Join(',', fwGroups.Select(x => x.Key));
            var message = $"For FWType <{fwType}> are multiple fwGroups <{fwGroupsString}> defined";

            if (throwUnknown)
            {
                throw new ArgumentException(message);
            }

            _logger.LogDebug(message);
            return -1;
        }

        if (fwGroups.Count() == 0)
        {
            var message = $"No DeviceType for FwType <{fwType}> found";

            if (throwUnknown)
            {
                throw new ArgumentException(message);
            }

            _logger.LogDebug(message);
            return -1;
        }

        return fwGroups.First().Key;
    }
}
