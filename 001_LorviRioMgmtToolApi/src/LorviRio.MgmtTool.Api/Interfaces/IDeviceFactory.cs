/*
 * Builds a Device from a discovery string and an IP, and returns an Action<Device> for a given
 * device.
 */
using System;
using LorviRio.MgmtTool.Api.Dto;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Api.Interfaces
{
    public interface IDeviceFactory
    {
        Device Create(string discoveryString, string ip);
        Action<Device> CreateUpdateAction(Device device);
    }
}
