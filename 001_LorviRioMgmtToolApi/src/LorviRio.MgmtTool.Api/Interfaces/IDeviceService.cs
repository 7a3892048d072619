/*
 * The device service contract, plus the flags that choose which related data a device read
 * resolves. Every read overload defaults to AllProperties. Change subscribers register a callback
 * under a name and are removed by that same name. Change batches are passed around as dictionaries
 * of DeviceChangedModel keyed by string.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;
using LorviRio.MgmtTool.Api.Dto;
using LorviRio.MgmtTool.Api.Models;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Api.Interfaces;

[Flags]
public enum DeviceReadOptions : uint {
    /// <summary>
    /// Because Flat is zero, Enum.HasFlag(Flat) returns true for every value, so check Flat with
    /// equality instead.
    /// </summary>
    Flat = 0x0, //no properties like tenant, deviceType or tranientState will be resolved
    Tenant = 0x01,
    DeviceType = 0x02,
    TransientStates = 0x04,
    Tags = 0x08,
    /// <summary>
    /// 0xFF sets the Tenant, DeviceType, TransientStates and Tags bits plus four higher unnamed
    /// bits, but not ReadOnly. For example, Tenant | Tags is 0x09, and AllProperties | ReadOnly is
    /// 0x1FF.
    /// </summary>
    AllProperties = 0xFF,
    /// <summary>
    /// ReadOnly sits above the low byte, so it can be combined with any mix of the resolution
    /// flags.
    /// </summary>
    ReadOnly = 0x100,
}

public interface IDeviceService : IDisposable {
    bool IsInitialized { get; }
    void SubscribeDeviceChanges(string subscriberName, Action<IEnumerable<DeviceChangedModel>> callback, Action onCompleted = default);
    void UnsubscribeDeviceChanges(string subscriberName);

    void UpdateStates();
    void UpdateStates(IEnumerable<Device> updatedDevices, Dictionary<string, DeviceChangedModel> changedList);

    void ReportNextSubjects(Dictionary<string, DeviceChangedModel> changedList);

    void Init();
    Tag GetTag(int tagId);
    Tag GetTag(string name);
    List<string> GetModels();

    IEnumerable<Device> Get(IEnumerable<string> serials, DeviceReadOptions props = DeviceReadOptions.AllProperties);
    Device Get(string serial, DeviceReadOptions props = DeviceReadOptions.AllProperties);

    Task UpdateFlatDeviceAsync(string serial, Action<Device> action, Dictionary<string, DeviceChangedModel> changedList = null);
    bool RemoveDevices(string[] deviceIds, bool includingRegistrations = false);

    IEnumerable<Device> GetUnfiltered(Expression<Func<Device, bool>> expr = null, DeviceReadOptions props = DeviceReadOptions.AllProperties);
    Device GetUnfiltered(string serial, DeviceReadOptions props = DeviceReadOptions.AllProperties);

    IEnumerable<Device> GetAll(DeviceReadOptions props = DeviceReadOptions.AllProperties);

    IEnumerable<Device> GetByIds(IEnumerable<string> ids);

    bool IsDeviceInCache(string deviceId);

    bool IsConnectedToHub(string deviceId);
    bool HasRecentlyRegistered(string key);

    void UpdateTenant(Tenant tenant);

    IEnumerable<TenantDeviceCount> GetTentantDeviceAmounts();
    void OnSettingsUpdated();
    int? MaxDeviceCount();

    Expression<Func<Device, dynamic>> GetDefaultSorting();
}
