/*
 * Keeps in-memory copies of device types, tags, tenants and devices read from the database, and
 * keeps them in step with change notifications. InitCache must run first: it builds all four
 * dictionaries and assigns them, and every other method reads them without a null check.
 * RefreshFromDb reloads all tags and tenants when any of them changed, removes deleted devices,
 * then reloads each changed or indirectly affected device. Cached objects are updated in place, so
 * references held elsewhere stay current. Each refresh returns a per-device record of what
 * changed, holding a deep-cloned copy of the prior state.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Microsoft.EntityFrameworkCore;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Models;
using LorviRio.MgmtTool.Dal;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Api.Services
{
    public class SharedCache(ILogger<SharedCache> logger, IServiceScopeFactory serviceScopeFactory) : ISharedCache
    {
        private readonly ILogger _logger = logger;
        /// <summary>
        /// Each call creates its own scope from this factory, so the unit of work and its database
        /// access live only for that call.
        /// </summary>
        private readonly IServiceScopeFactory _serviceScopeFactory = serviceScopeFactory;


        /// <summary>
        /// Gets or sets the device types currently loaded into memory.
        /// </summary>
        public Dictionary<string, DeviceType> DeviceTypes { get; set; }

        /// <summary>
        /// Gets or sets the tags currently loaded into memory.
        /// </summary>
        public ConcurrentDictionary<int, Tag> Tags { get; set; }

        /// <summary>
        /// Gets or sets the tenants currently loaded into memory.
        /// </summary>
        public ConcurrentDictionary<int, Tenant> Tenants { get; set; }

        /// <summary>
        /// Gets or sets the devices currently loaded into memory.
        /// </summary>
        public ConcurrentDictionary<string, Device> Devices { get; set; }

        /// <summary>
        /// initializes the cache, i.E. loads all db entries into memory
        /// </summary>
        public void InitCache()
        {
            // The scope and unit of work are disposed when the method returns.
            using var scope = _serviceScopeFactory.CreateScope();
            using var unitOfWork = scope.ServiceProvider.GetService<IUnitOfWork>();

            var deviceRepo = unitOfWork.GetRepository<Device>();
            var tagsRepo = unitOfWork.GetRepository<Tag>();
            var deviceTypeRepo = unitOfWork.GetRepository<DeviceType>();
            var tenantRepo = unitOfWork.GetRepository<Tenant>();

            var devices = deviceRepo.GetAll(
                disableChangeTracking: true,
                include: x =>
                x.Include(t => t.DeviceMeta.DeviceMetaTags)).ToList();
            var deviceTypes = deviceTypeRepo.GetAll().ToList();
            var tags = tagsRepo.GetAll().ToList();
            var tenants = tenantRepo.GetAll().ToList();

            var deviceTypeDict = new Dictionary<string, DeviceType>();
            var tenantDict = new ConcurrentDictionary<int, Tenant>();
            var deviceDict = new ConcurrentDictionary<string, Device>();
            var tagsDict = new ConcurrentDictionary<int, Tag>();

            // Add throws if two device types share a Type string; the dictionary uses the default
            // case-sensitive ordinal key comparison.
            deviceTypes.ForEach(x => deviceTypeDict.Add(x.Type, x));
            tenants.ForEach(x => tenantDict.TryAdd(x.Id, x));
            devices.ForEach(x =>
            {
                deviceDict.TryAdd(x.Key, x);
                // First throws if a device refers to a type id that was not loaded.
                x.DeviceType = deviceTypes.First(t => t.Id == x.DeviceTypeId);
                // On the first call Devices is still null; on later calls the transient state of a
                // cached device with the same Key carries over to the freshly loaded instance.
                if (Devices != null && Devices.TryGetValue(x.Key, out var prevDevice))
                {
                    x.DevTransient = prevDevice.DevTransient;
                }
                x.ResetMutation();
            });
            
            tags.ForEach(x => tagsDict.TryAdd(x.Id, x));

            _logger.LogInformation("Reset cache with <{count}> devices", deviceDict.Count);

            // The dictionaries are built in locals and assigned only here, so readers keep the
            // previous ones until each property is replaced; the four assignments are separate,
            // not one atomic swap.
            DeviceTypes = deviceTypeDict;
            Tenants = tenantDict;
            Tags = tagsDict;
            Devices = deviceDict;
        }

        /// <summary>
        /// update cache by <paramref name="e"></paramref>
        /// </summary>
        /// <param name="e"></param>
        public Dictionary<string, DeviceChangedModel> RefreshFromDb(EntityChangedModel e)
        {
            // With no changes at all the method returns an empty result without opening a scope.
            if (!e.Tenants.Any() && !e.Tags.Any() && !e.Devices.Any())
            {
                return new Dictionary<string, DeviceChangedModel>();
            }

            Stopwatch sw = Stopwatch.StartNew();

            Dictionary<string, DeviceChangedModel> cacheChangeDict = new Dictionary<string, DeviceChangedModel>();

            using var scope = _serviceScopeFactory.CreateScope();
            using var unitOfWork = scope.ServiceProvider.GetService<IUnitOfWork>();
            // Tags and tenants are refreshed before devices, so the id lookups in UpdateDevices
            // find newly added ones.
            if (e.Tags.Any())
            {
                UpdateTags(unitOfWork);
            }
            if (e.Tenants.Any())
            {
                UpdateTenants(unitOfWork);
            }

            // These queries are lazy and are evaluated only when the filter below is enumerated,
            // after the tag and tenant refresh.
            var tenantIds = e.Tenants.Select(x => x.Entity.Id);
            var tagIds = e.Tags.Select(x => x.Entity.Id);

            // Selects cached devices affected indirectly: their tenant changed, or they carry at
            // least one changed tag.
            var cacheEntries = Devices.Values.Where(x =>
                tenantIds.Contains(x.DeviceMeta.TenantId) ||
                x.DeviceMeta.DeviceMetaTags != null && x.DeviceMeta.DeviceMetaTags.Select(a => a.TagId).Intersect(tagIds).Any());

            // Example: A updated, B deleted, cached C in a changed tenant gives [A, C]. Union
            // drops duplicates, and ToList evaluates the lazy filter now, before the removals
            // below change Devices.
            var delDevSerials = e.Devices.Where(d => !d.IsDelete).Select(x => x.SerialNumber).Union(cacheEntries.Select(x => x.SerialNumber)).ToList();

            foreach (var rmItem in e.Devices.Where(x => x.IsDelete))
            {
                // Removal uses the serial number as the key; the removed instance is recorded as
                // the old state.
                var rsRem = Devices.TryRemove(rmItem.SerialNumber, out var deletedDevice);
                _logger.LogTrace("/S={serial} cache operation REMOVE, done: {rs}", rmItem.SerialNumber, rsRem);
                if (rsRem)
                {
                    UpdateChangedList(cacheChangeDict, null, DeviceMutationCode.Removed, deletedDevice);
                }
            }

            if (delDevSerials.Any())
            {
                cacheEntries = UpdateDevices(delDevSerials, cacheChangeDict, unitOfWork);
            }

            sw.Stop();
            _logger.LogDebug("RefreshFromDB in {ms} ms", sw.ElapsedMilliseconds);
            return cacheChangeDict;
        }

        /// <summary>
        /// Reloads the given serials without change tracking, merges them into the cache and
        /// records each as Added or Modified against a clone taken before any change.
        /// </summary>
        private List<Device> UpdateDevices(List<string> serials, Dictionary<string, DeviceChangedModel> changedDict, IUnitOfWork unitOfWork)
        {
            var cacheEntries = new List<Device>();

            // the cache serves every user: read without the tenant filter of a request that may run this
            var modifiedDevices = unitOfWork.GetDbSetRaw<DeviceMeta>().IgnoreQueryFilters().AsNoTracking()
                        .Where(x => serials.Contains(x.SerialNumber))
                        .Include(x => x.Device).Include(x => x.DeviceMetaTags).ThenInclude(x => x.Tag)
                .ToList().Select(x => x.Device).ToList();
            //add or update devices

            var oldDevicesDict = GetClonedDevices(serials, DeviceReadOptions.AllProperties);

            foreach (var dbDevice in modifiedDevices)
            {
                // A meta row without a device yields null here and is skipped.
                if (dbDevice == null)
                {
                    continue;
                }
                dbDevice.ResetMutation();
                oldDevicesDict.TryGetValue(dbDevice.SerialNumber, out var oldModifyDevice);

                // The cache is looked up by DeviceId; a miss adds the loaded instance itself.
                if (!Devices.TryGetValue(dbDevice.DeviceId, out var cacheEntry))
                {
                    var cacheRs = Devices.TryAdd(dbDevice.DeviceId, dbDevice);
                    _logger.LogTrace("/S={serial} cache operation ADD, done: {rs}", dbDevice.SerialNumber, cacheRs);
                    cacheEntry = dbDevice;
                    UpdateChangedList(changedDict, cacheEntry, DeviceMutationCode.Added, oldModifyDevice);
                }
                else
                {
                    // The existing entry is updated in place so holders of it see the new values;
                    // its transient state is first copied onto the loaded device so CopyFrom keeps
                    // it.
                    dbDevice.DevTransient = cacheEntry.DevTransient;
                    cacheEntry.CopyFrom(dbDevice);
                    _logger.LogTrace("/S={serial} cache operation UPDATE", dbDevice.SerialNumber);
                    cacheEntry.DeviceMeta.CopyFrom(dbDevice.DeviceMeta);
                    UpdateChangedList(changedDict, cacheEntry, DeviceMutationCode.Modified, oldModifyDevice);
                }
                

                // First throws if the type is not cached, and the Tenants indexer throws
                // KeyNotFoundException if the tenant is missing.
                cacheEntry.DeviceType = DeviceTypes.Values.First(x => x.Id == cacheEntry.DeviceTypeId);

                cacheEntry.DeviceMeta.Tenant = Tenants[dbDevice.DeviceMeta.TenantId];

                if (dbDevice.DeviceMeta.DeviceMetaTags != null)
                {
                    var dmts = dbDevice.DeviceMeta.DeviceMetaTags.ToList();
                    // The tag links are replaced as a whole, and each Tag is swapped for the
                    // cached instance so later in-place tag updates reach it; the Tags indexer
                    // throws if a tag is missing.
                    cacheEntry.DeviceMeta.DeviceMetaTags.Clear();
                    foreach (var dmt in dmts)
                    {
                        cacheEntry.DeviceMeta.DeviceMetaTags.Add(dmt);
                        dmt.Tag = Tags[dmt.Tag.Id];
                    }
                }
                cacheEntries.Add(cacheEntry);
            }
            return cacheEntries;
        }


        /// <summary>
        /// Serials not in the cache are skipped. Add throws on a repeated serial, which the Union
        /// in RefreshFromDb avoids. Deep clones keep the prior state intact while the cached
        /// entries are updated in place.
        /// </summary>
        public Dictionary<string, Device> GetClonedDevices(IEnumerable<string> serial, DeviceReadOptions props)
        {
            var result = new Dictionary<string, Device>();
            foreach (var s in serial)
            {
                if (Devices.ContainsKey(s))
                {
                    result.Add(s, Devices[s].DeepClone());
                }
            }
            return result;
        }

        /// <summary>
        /// The key comes from the cache entry, or from the old device when the entry is null, as
        /// for removals. The first record per key keeps its devices; later ones only OR their code
        /// in, so Removed followed by Added yields Removed | Added.
        /// </summary>
        private static void UpdateChangedList(Dictionary<string, DeviceChangedModel> changedDict, Device cacheEntry, DeviceMutationCode code, Device oldDevice)
        {
            var d = cacheEntry ?? oldDevice;

            if (!changedDict.ContainsKey(d.Key))
            {
                changedDict.TryAdd(d.Key, new DeviceChangedModel(code, cacheEntry, oldDevice));
            }
            else
            {
                var prevItem = changedDict[d.Key];
                prevItem.MutationCode = prevItem.MutationCode | code;
            }
        }

        private void UpdateTenants(IUnitOfWork unitOfWork)
        {
            var repository = unitOfWork.GetRepository<Tenant>();
            var tenants = repository.GetAll(true).ToList();
            // Starts as every cached tenant; each one still present in the database is taken out,
            // so the rest are removed from the cache below.
            var removeSet = new HashSet<Tenant>(Tenants.Values);


            foreach (var tenant in tenants)
            {
                if (!Tenants.TryGetValue(tenant.Id, out var cTenant))
                {
                    Tenants.TryAdd(tenant.Id, tenant); ;
                }
                else
                {
                    removeSet.Remove(cTenant);
                    // Copying in place keeps the tenant objects referenced by cached devices
                    // current.
                    cTenant.CopyFrom(tenant);
                }
            }

            foreach (var item in removeSet)
            {
                Tenants.Remove(item.Id, out var _);
            }
        }

        /// <summary>
        /// Same pattern as UpdateTenants: in-place update, add new, remove those no longer
        /// returned.
        /// </summary>
        private void UpdateTags(IUnitOfWork unitOfWork)
        {
            var repository = unitOfWork.GetRepository<Tag>();
            var tags = repository.GetAll(true).ToList();
            var removeSet = new HashSet<Tag>(Tags.Values);
            foreach (var tag in tags)
            {
                if (!Tags.TryGetValue(tag.Id, out var cTag))
                {
                    Tags.TryAdd(tag.Id, tag); ;
                }
                else
                {
                    removeSet.Remove(cTag);
                    cTag.CopyFrom(tag);
                }
            }

            foreach (var item in removeSet)
            {
                Tags.Remove(item.Id, out var _);
            }
        }

        /// <summary>
        /// The getters return ToList snapshots, so callers can enumerate while the cache changes.
        /// </summary>
        public List<DeviceType> GetDeviceTypes()
        {
            return DeviceTypes.Values.ToList();
        }

        public List<Tag> GetTags()
        {
            return Tags.Values.ToList();
        }

        public List<Tenant> GetTenants()
        {
            return Tenants.Values.ToList();
        }

        public List<Device> GetDevices()
        {
            return Devices.Values.ToList();
        }

        /// <summary>
        /// The dictionary is keyed by Type, so lookup by Id is a linear scan.
        /// </summary>
        public DeviceType? GetDeviceType(int id)
        {
            return DeviceTypes.Values.FirstOrDefault(x => x.Id == id);
        }

        public DeviceType? GetDeviceType(string type)
        {
            // Matches case-insensitively, unlike the dictionary key itself.
            return DeviceTypes.Values.FirstOrDefault(x => x.Type.Equals(type, StringComparison.InvariantCultureIgnoreCase));
        }
    }
}
