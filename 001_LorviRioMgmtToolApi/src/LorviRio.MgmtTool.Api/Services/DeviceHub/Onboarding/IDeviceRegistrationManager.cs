using LorviRio.MgmtTool.Api.Dto;

namespace LorviRio.MgmtTool.Api.Services.DeviceHub.Onboarding;

public interface IDeviceRegistrationManager
{
    Task InitAsync();

    /// <summary>
    /// Bulk verification and deletion
    /// </summary>
    /// <param name="dto"></param>
    /// <returns></returns>
    Task<List<DeviceRegistrationInfo>> UpdateRegistrations(BulkRegistrationActionPayloadDto dto);

    /// <summary>
    /// Adds or updates the registration info
    /// </summary>
    /// <param name="registrationInfo"></param>
    /// <returns></returns>
    Task AddOrUpdateRegistrations(IEnumerable<DeviceRegistrationInfo> registrations, bool persist = false, bool userAction = false, bool resetNotificationFlag = false);


    /// <summary>
    /// Deletes Registrations the given serial number
    /// </summary>
    /// <param name="serialNumber"></param>
    /// <returns></returns>
    Task<bool> DeleteRegistrations(DeviceRegistrationInfo[] registrations);

    /// <summary>
    /// This lookup goes by MAC address, while GetTenantId goes by serial. Both may return null for
    /// an unknown key.
    /// </summary>
    DeviceRegistrationInfo? GetRegistrationInfo(string macAddress);
    int? GetTenantId(string serial);

    /// <summary>
    /// Stores the tenant secret generated for the user in a pending buffer, so that we can commit it after a device is registered
    /// </summary>
    /// <param name="serialNumber"></param>
    /// <param name="secret"></param>
    Task<bool> UpdatePendingSecret(string macAddress, string secret);

    /// <summary>
    /// Updates the secret, the device registration Record and the actual device which must be in onboarding mode
    /// </summary>
    /// <param name="serialNumber"></param>
    /// <param name="socketId"></param>
    /// <param name="secret"></param>
    /// <returns></returns>
    Task<bool> UpdateSecret(string macAddress, string secret);
    Task ImportExcelAsync(RegistrationFileUploadDto uploadedFile);



}
