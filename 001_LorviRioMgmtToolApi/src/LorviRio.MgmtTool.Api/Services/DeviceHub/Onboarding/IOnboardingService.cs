/*
 * Declares an async check by serial number and MAC address that reports, as a bool, whether the
 * device is onboarded.
 */
using LorviRio.MgmtTool.Dal.Models;
using System.Security.Cryptography;

namespace LorviRio.MgmtTool.Api.Services.DeviceHub.Onboarding;

public interface IOnboardingService
{
    Task<bool> EnsureDeviceOnboarded(string serialNumber, string macAddress);
}
