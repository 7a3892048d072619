/*
 * Device type lookups by id, type string or discovery pattern, plus firmware-type mappings;
 * useFallback and throwUnknown both default to true.
 */
using System.Collections.Generic;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Api.Interfaces;

public interface IDeviceTypeService {
    void Init();

    DeviceType Get(int id);

    DeviceType GetDeviceTypeForDiscovery(string pattern, bool useFallback = true);

    DeviceType GetDeviceType(string type);

    List<string> GetFirmwareTypeDeviceTypeNames(int fwType);

    int GetFirmwareGroup(int fwType, bool throwUnknown = true);

    List<DeviceType> GetAll();
}
