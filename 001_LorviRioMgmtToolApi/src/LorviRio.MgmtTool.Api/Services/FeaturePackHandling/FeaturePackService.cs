/*
 * Looks up a device by id, then asks the licence server client for the device's licence info by
 * serial number and first MAC address, and copies the three keys into a response DTO. Null comes
 * back when the device is unknown or the server returns no licence info.
 */
using LorviRio.MgmtTool.Api.Dto;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Shared.FPMgmt;

namespace LorviRio.MgmtTool.Api.Services.FeaturePackHandling;

/// <summary>
/// Feature-pack and warranty-pack keys of a device from the licence server (FPMgmt), by serial number and MAC address
/// </summary>
public class FeaturePackService : IFeaturePackService
{
    private readonly IDeviceService _deviceService;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<FeaturePackService> _logger;

    public FeaturePackService(IDeviceService deviceService, IServiceScopeFactory scopeFactory, ILogger<FeaturePackService> logger)
    {
        _deviceService = deviceService;
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    public async Task<FeaturePackResponseDto> TryGetFeaturePackInfoAsync(string deviceId)
    {
        var device = _deviceService.Get(deviceId);
        if (device == null)
        {
            _logger.LogWarning("/S={serial} Feature packs: unknown device", deviceId);
            return null;
        }

        // The HTTP client is resolved from a fresh scope on each call because this service holds
        // only the scope factory. The using keeps the scope alive across the await and disposes it
        // when the method ends.
        using var scope = _scopeFactory.CreateScope();
        var licenseInfo = await scope.ServiceProvider.GetRequiredService<IFpMgmtHttpClient>().GetDeviceLicenseInfo(device.SerialNumber, device.Mac1);
        if (licenseInfo == null)
            return null;

        return new FeaturePackResponseDto
        {
            DeviceId = device.DeviceId,
            FeaturePackKey = licenseInfo.FeaturepackKey,
            FeaturePackResetKey = licenseInfo.FeaturepackResetKey,
            WarrantyPackKey = licenseInfo.WarrantypackKey
        };
    }
}
