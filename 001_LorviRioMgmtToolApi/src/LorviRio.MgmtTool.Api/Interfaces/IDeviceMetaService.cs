/*
 * Gets or creates DeviceMeta records by serial number, with an optional tenant and tags. The batch
 * variant returns nothing, with saveToDB defaulting to false and removeMissingTags to true. The
 * single variant returns the record, also without saving by default.
 */
using System.Collections.Generic;
using LorviRio.MgmtTool.Api.Dto;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Api.Interfaces
{
    public interface IDeviceMetaService
    {
        void GetOrCreateMetaDatas(List<string> serialNumbers, int? tenantId, IEnumerable<TagDto> tags, bool saveToDB = false, bool removeMissingTags = true);
        DeviceMeta GetOrCreateMetaData(string serialNumber, int? tenantId, IEnumerable<TagDto> tags, bool saveToDb = false);
        void AddTags(List<string> serialNumbers, List<TagDto> tags);
        List<DeviceMeta> GetDeviceMetasfromRepo(List<string> serialNumber, bool disableChangeTracking = false);
        List<DeviceMeta> GetOrCreateDeviceMetas(List<string> serialNumbers);
    }
}
