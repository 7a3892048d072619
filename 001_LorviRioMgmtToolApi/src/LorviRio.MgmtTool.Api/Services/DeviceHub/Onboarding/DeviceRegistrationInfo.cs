using LorviRio.MgmtTool.Api.Dto;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Shared.Const;

namespace LorviRio.MgmtTool.Api.Services.DeviceHub.Onboarding;

/// <summary>
/// In-memory copy of a device registration (keyed by MAC address) used by the management hub
/// </summary>
public class DeviceRegistrationInfo
{
  public string MacAddress { get; set; }

  public string SerialNumber { get; set; }

  public int TenantId { get; set; } = TenantConst.UNASSIGNED_TENANT_ID;

  public DeviceAccessPermission AccessPermission { get; set; }

  public string? Secret { get; set; }

  public string? PendingSecret { get; set; }

  public TagDto[] Tags { get; set; } = [];
}
