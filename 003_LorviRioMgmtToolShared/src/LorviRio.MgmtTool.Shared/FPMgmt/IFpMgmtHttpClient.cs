/*
 * Defines an HTTP client for device license lookup, device replacement, firmware listings, and
 * service license trial, renewal and transfer. Lookups return results that can be null, while
 * replacement and transfer report success as a bool.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using LorviRio.MgmtTool.Shared.FPMgmt.Model;

namespace LorviRio.MgmtTool.Shared.FPMgmt;

public interface IFpMgmtHttpClient
{
	Task<DeviceLicenseInfo?> GetDeviceLicenseInfo(string serialNumber, string macAddress);
	Task<bool> RequestDeviceReplacement(DeviceReplacementRequest request);
	Task<List<ApiFirmwareInfo>?> GetFirmwareInfos();
	Task<List<ApiFirmwareInfo>?> GetLatestVersions();
	Task<ServiceLicense?> RequestServiceLicenseTrial(ServiceLicenseRequest request);
	Task<ServiceLicense?> RenewServiceLicense(ServiceLicenseRenewRequest request);
	Task<bool> TransferLicense(ServiceLicenseTransferRequest request);
}
