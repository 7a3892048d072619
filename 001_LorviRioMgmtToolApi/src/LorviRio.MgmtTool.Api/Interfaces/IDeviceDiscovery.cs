/*
 * Device discovery: Init is seeded with a list of known devices, Trigger takes a time and options,
 * GetDevices filters by last discovery time, and DiscoverManually targets a single IP string.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Shared.Configuration;

namespace LorviRio.MgmtTool.Api.Interfaces
{
    public interface IDeviceDiscovery
    {
        void Init(List<Device> knownDevices);

        Task<Device> DiscoverManually(string ip2discover);

        void Trigger(DateTime triggerTime, DeviceDiscoveryOptions options);

        List<Device> GetDevices(DateTime lastDiscoveryTime);
    }
}
