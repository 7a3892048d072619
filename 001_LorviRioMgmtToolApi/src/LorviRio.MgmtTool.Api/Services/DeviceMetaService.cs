/*
 * Maintains device metadata records keyed by serial number. It loads the existing records together
 * with their registration, tenant and tags, inserts empty records for unknown serials, assigns
 * tenants and merges tag lists by name. Each public write path first goes through
 * GetOrCreateDeviceMetas, then optionally sets the tenant, then merges tags. Changes reach the
 * database only when SaveChanges is called, which happens through saveToDb or always in AddTags.
 * Tags are reused from the repository when found by name and created only when no match exists.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.Linq;
using LorviRio.MgmtTool.Api.Dto;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Dal;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Shared.Const;

namespace LorviRio.MgmtTool.Api.Services
{
    public class DeviceMetaService : MtBaseService, IDeviceMetaService
    {
        private readonly IUnitOfWork _unitOfWork;
        protected readonly IDeviceService _deviceService;

        public DeviceMetaService(ILogger<DeviceMetaService> logger, IUnitOfWork unitOfWork, IDeviceService deviceService) : base(logger)
        {
            _unitOfWork = unitOfWork;
            _deviceService = deviceService;
        }
        /// <summary>
        /// A null tenantId leaves tenants unchanged; with removeMissingTags true, tags absent from
        /// the given list are dropped from each record.
        /// </summary>
        public void GetOrCreateMetaDatas(List<string> serialNumbers, int? tenantId, IEnumerable<TagDto> tags, bool saveToDb = false, bool removeMissingTags = true)
        {
            var deviceMetas = GetOrCreateDeviceMetas(serialNumbers);

            if (tenantId is not null)
                SetTenant2DeviceMetas(tenantId.Value, deviceMetas);

            foreach (var deviceMeta in deviceMetas)
            {
                AddAndUpdateTags2DeviceMeta(tags, deviceMeta, removeMissingTags);
            }
            if (saveToDb) _unitOfWork.SaveChanges();
        }

        /// <summary>
        /// Unlike GetOrCreateMetaDatas, this never removes existing tags and always saves.
        /// </summary>
        public void AddTags(List<string> serialNumbers, List<TagDto> tags)
        {
            var deviceMetas = GetOrCreateDeviceMetas(serialNumbers);

            foreach (var deviceMeta in deviceMetas)
            {
                AddAndUpdateTags2DeviceMeta(tags, deviceMeta);
            }

            _unitOfWork.SaveChanges();
        }

        public DeviceMeta GetOrCreateMetaData(string serialNumber, int? tenantId, IEnumerable<TagDto> tags, bool saveToDb = false)
        {
            var deviceMetas = GetOrCreateDeviceMetas(new List<string> { serialNumber });

            // && binds tighter than ||, so the tenant is set when any record is new (Id <= 0, not
            // yet saved) or a tenant is given; new records without a tenant get
            // UNASSIGNED_TENANT_ID.
            if (deviceMetas is not null && deviceMetas.Any(x => x.Id <= 0) || tenantId is not null)
                SetTenant2DeviceMetas(tenantId.HasValue ? tenantId.Value : TenantConst.UNASSIGNED_TENANT_ID, deviceMetas);

            // Only one record is expected here; the given tags replace its existing set.
            var retVal = AddAndUpdateTags2DeviceMeta(tags, deviceMetas.FirstOrDefault(), true);
            if(saveToDb)
                _unitOfWork.SaveChanges();

            return retVal;
        }

        public List<DeviceMeta> GetDeviceMetasfromRepo(List<string> serialNumbers, bool disableChangeTracking = false)
        {
            var query = _unitOfWork.GetRepository<DeviceMeta>();
            // Tag navigations are included because the tag merge reads Tag.Id and Tag.Name on each
            // link.
            var deviceMetas = query.FindAll(x => serialNumbers.Contains(x.SerialNumber), disableChangeTracking, src => src
                .Include(a=> a.DeviceRegistration)
                .Include(a => a.Tenant)
                .Include(a => a.DeviceMetaTags)
                .ThenInclude(b => b.Tag)).ToList();

            return deviceMetas;
        }
        /// <summary>
        /// Returns all Metas for given serial-numbers. If some devices are missing, an empty meta also is created and returned
        /// </summary>
        public List<DeviceMeta> GetOrCreateDeviceMetas(List<string> serialNumbers)
        {
            var retVal = new List<DeviceMeta>();
            var repo = _unitOfWork.GetRepository<DeviceMeta>();
            var deviceMetas = GetDeviceMetasfromRepo(serialNumbers);

            // The result has one entry per input serial, in input order.
            foreach (var serialNumber in serialNumbers)
            {
                var deviceMeta = deviceMetas.FirstOrDefault(x => serialNumber == x.SerialNumber);
                if (deviceMeta is null)
                {
                    deviceMeta = new DeviceMeta { SerialNumber = serialNumber, DeviceMetaTags = new List<DeviceMetaTag>() } ;
                    // Only registered with the unit of work; it is persisted on SaveChanges.
                    repo.Insert(deviceMeta);
                }
                retVal.Add(deviceMeta);
            }
            return retVal;
        }

        private void SetTenant2DeviceMetas(int tenantId, ICollection<DeviceMeta> deviceMetas)
        {
            foreach (var deviceMeta in deviceMetas)
            {
                deviceMeta.TenantId = tenantId;
            }
        }

        private DeviceMeta AddAndUpdateTags2DeviceMeta(IEnumerable<TagDto> tags, DeviceMeta? deviceMeta, bool removeExistingTags = false)
        {
            // Null tags leave the record untouched, including no removals.
            if (tags is null) return deviceMeta;
            var repo = _unitOfWork.GetRepository<Tag>();
            var ids = tags.Select(x => x.Id).Union(deviceMeta.DeviceMetaTags.Select(x => x.Tag.Id));
            var toBeAdded = repo.Where(x => ids.Contains(x.Id)); // This is important, we dont want to create a Tag, we just want to add a retrieved tag to the DeviceMeta
            // Copy of the current links; each one matched by name below is struck off, leaving
            // only the links missing from the request.
            var tagsToRemove = new List<DeviceMetaTag>(deviceMeta.DeviceMetaTags);
            foreach (var dto in tags)
            {
                // Names are compared with string.Equals, which is case-sensitive, so "Site" and
                // "site" count as different tags.
                var existing = deviceMeta.DeviceMetaTags.FirstOrDefault(x => x.Tag.Name.Equals(dto.Name));
                if (existing is null) // Add tag
                {
                    // If neither the loaded tags nor the second lookup through GetAll(useLocal:
                    // true) has the name, a new Tag is inserted.
                    var tag = toBeAdded.FirstOrDefault(x => x.Name.Equals(dto.Name)) ?? repo.GetAll(useLocal: true).FirstOrDefault(x => x.Name.Equals(dto.Name));
                    if (tag is null)
                    {
                        tag = new Tag { Name = dto.Name };
                        repo.Insert(tag);
                    }
                    deviceMeta.DeviceMetaTags.Add(new DeviceMetaTag { Tag = tag });
                }
                else
                {
                    tagsToRemove.Remove(existing);
                }
            }

            // Example: existing {A,B}, request {B,C}: C is added; with the flag set, A is removed
            // to give {B,C}, otherwise the result is {A,B,C}.
            if (removeExistingTags)
                tagsToRemove.ForEach(x => deviceMeta.DeviceMetaTags.Remove(x));

            return deviceMeta;
        }
    }
}
