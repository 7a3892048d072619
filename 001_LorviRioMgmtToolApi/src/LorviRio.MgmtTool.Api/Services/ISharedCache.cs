/*
 * Declares cached lists of device types, tags, tenants and devices, plus InitCache and nullable
 * device-type lookups by id or by type string.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using LorviRio.MgmtTool.Api.Dto;
using LorviRio.MgmtTool.Api.Models;
using LorviRio.MgmtTool.Dal;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Api.Services;

public interface ISharedCache
{
    public void InitCache();
    List<DeviceType> GetDeviceTypes();
    DeviceType? GetDeviceType(int id);
    DeviceType? GetDeviceType(string type);

    List<Tag> GetTags();

    List<Tenant> GetTenants();
    List<Device> GetDevices();
}
