using AutoMapper;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using LorviRio.MgmtTool.Api.Dto;
using LorviRio.MgmtTool.Api.Hubs.DeviceState;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Models;
using LorviRio.MgmtTool.Dal.Enums;

#nullable enable

namespace LorviRio.MgmtTool.Api.Services;

/// <summary>
/// Watches for device modifications and sends change notifications.
/// </summary>
public class DeviceChangeBroker(ILogger<DeviceChangeBroker> logger, IDeviceService deviceService, IHubContext<WebAppHub, IWebAppHubClient> deviceStateHubContext, IMapper mapper, IServiceScopeFactory serviceScopeFactory) : MtBaseService(logger), IDeviceChangeBroker
{
	private readonly IHubContext<WebAppHub, IWebAppHubClient> _deviceStateHubContext = deviceStateHubContext;
	private readonly IMapper _mapper = mapper;
	private readonly IDeviceService _deviceService = deviceService;
	private readonly IServiceScopeFactory _serviceScopeFactory = serviceScopeFactory;

	/// <summary>
	/// Subscribtion to device change events.
	/// </summary>
	public void Init()
	{
		_logger.LogDebug("Subscribe for DeviceSubject");
		_deviceService.SubscribeDeviceChanges("DeviceChangeBroker", Callback);
	}
	/// <summary>
	/// Executed upon each event fired by <see cref="IDeviceService.SubscribeDeviceChanges"/>
	/// </summary>
	/// <param name="devices">All devices affected in an atomic change in persistence layer.</param>
	protected void Callback(IEnumerable<DeviceChangedModel> devices)
	{
		// The same batch goes to all three publishers, and each filters by its own flags. One
		// change can therefore send several messages: a tenant move produces a data update for the
		// new tenant and a deletion for the old one.
		PublishDeviceModification(devices);
		PublishDeviceStateModification(devices);
		PublishDevicesDeletion(devices);
	}

	/// <summary>
	/// Publish updates that are not monitoring related and not deletion.
	/// </summary>
	/// <param name="devices">All changed devices from persistence layer.</param>
	private void PublishDeviceModification(IEnumerable<DeviceChangedModel> devices)
	{
		// A change counts here if it carries any of these flags. For example, Modified|State is
		// published both here and as a state update.
		var target = devices.Where(x => (x.MutationCode & (DeviceMutationCode.Created | DeviceMutationCode.Modified | DeviceMutationCode.Link)) is not 0).Select(x => x.Device).ToList();
		_logger.LogTrace("AttributeChanges: <{targets}>", string.Join(',', target.Select(x => x.DeviceId)));
		foreach (var byTenant in target.GroupBy(x => x.DeviceMeta.TenantId))
		{
			DeviceDto[] dtos = _mapper.Map<DeviceDto[]>(byTenant);
			int tenantId = byTenant.Key;
			_deviceStateHubContext.Clients.Clients(WebAppHub.GetClientsWithTenantAccess(tenantId)).OnDeviceDataUpdated(dtos);
		}
	}

	/// <summary>
	/// Publish updates with monitoring related state.
	/// </summary>
	/// <param name="devices">All changed devices from persistence layer.</param>
	private void PublishDeviceStateModification(IEnumerable<DeviceChangedModel> devices)
	{
		List<DeviceChangedModel> target = devices.Where(x => (x.MutationCode & (DeviceMutationCode.State | DeviceMutationCode.Action | DeviceMutationCode.Log)) is not 0).ToList();
		// The sequence is enumerated again here and in each publisher, so a lazy sequence would be
		// evaluated several times per callback.
		_logger.LogDebug($"<{devices.Count()}> devices changed, <{target.Count}> with state/action changes");

		foreach (var byTenant in target.GroupBy(x => x.Device.DeviceMeta.TenantId))
		{
			int tenantId = byTenant.Key;
			DeviceStateDto[] dtos = _mapper.Map<DeviceStateDto[]>(byTenant.Select(x => x.Device.CurrentStates));
			_deviceStateHubContext.Clients.Clients(WebAppHub.GetClientsWithTenantAccess(tenantId)).OnDeviceStateUpdated(dtos);
		}
	}

	/// <summary>
	/// Publish deletion of devices to all clients which have access. If a devices tenant ID changed publish to old tenant as well.
	/// </summary>
	/// <param name="devices">All devices affected in an atomic change in persistence layer.</param>
	private void PublishDevicesDeletion(IEnumerable<DeviceChangedModel> devices)
	{
		// This uses the same mask as the data update, so only created, modified or linked devices
		// are checked for a tenant change.
		List<DeviceChangedModel> target = devices.Where(x => (x.MutationCode & (DeviceMutationCode.Created | DeviceMutationCode.Modified | DeviceMutationCode.Link)) is not 0).ToList();
		// A deleted entry may carry only OldDevice, so the grouping below falls back to it when
		// Device is null.
		List<DeviceChangedModel> deleted = devices.Where(x => x.MutationCode.HasFlag(DeviceMutationCode.Deleted)).ToList();

		// relevant if UPDATE and tenant id changed
		var deviceChangedTenant = target.Where(x => x.OldDevice == null ? false : x.OldDevice.DeviceMeta?.TenantId != x.Device.DeviceMeta?.TenantId);

		// publish deletion only to the tenant to that the devices were assigned
		foreach (var byTenant in deleted.Select(x => x.Device ?? x.OldDevice!).GroupBy(x => x.DeviceMeta.TenantId))
		{
			string[] affected = byTenant.Select(x => x.DeviceId).ToArray();
			int tenantId = byTenant.Key;
			_logger.LogTrace("Publish deletion of {deviceIds} to ADMINS and OPERATORS of tenant {tenantId}", string.Join(',', affected), tenantId);
			_deviceStateHubContext.Clients.Clients(WebAppHub.GetClientsWithTenantAccess(tenantId)).OnDeviceDeleted(affected);
		}

		// publish deletion for old tenants of devices, where the tenant id changed (exclude clients that are global)
		foreach (var group in deviceChangedTenant.GroupBy(x => x.OldDevice!.DeviceMeta.TenantId))
		{
			int tenantIdOld = group.Key;
			int tenantIdNew = group.Select(x => x.Device.DeviceMeta.TenantId).First();
			string[] affected = group.Where(x => group.Key != x.Device.DeviceMeta.TenantId).Select(x => x.OldDevice!.DeviceId).ToArray();
			// Clients with access to both the old and new tenant still see the device and must not
			// receive a deletion. Global clients are one such case.
			var targetClients = WebAppHub.GetClientsWithTenantAccess(tenantIdOld).Except(WebAppHub.GetClientsWithTenantAccess(tenantIdNew)).ToList();
			_logger.LogTrace("Publish deletion of {deviceIds} after changing tenant {sourceTenantId} -> {targetTenantId}", string.Join(',', affected), tenantIdOld, tenantIdNew);
			_deviceStateHubContext.Clients.Clients(targetClients).OnDeviceDeleted(affected);
		}
	}
}
