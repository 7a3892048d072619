using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using LorviRio.MgmtTool.Api.Dto;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Models;
using LorviRio.MgmtTool.Api.Services.DeviceHub.WebSocketServer;
using LorviRio.MgmtTool.Api.Services.HealthCheckMonitor;
using LorviRio.MgmtTool.Api.Services.Licensing;
using LorviRio.MgmtTool.Dal;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Interfaces;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Dal.Models.Unmapped;
using LorviRio.MgmtTool.Dal.Shared.Interfaces;
using LorviRio.MgmtTool.Shared.Configuration;
using LorviRio.MgmtTool.Shared.Interfaces;

namespace LorviRio.MgmtTool.Api.Services;

public class DeviceService : MtBaseService, IDeviceService, IDisposable
{
	// operating states in which a device counts as responding
	private const OperatingState RespondingStates = OperatingState.Mask_Responding;

	private readonly DeviceManagementConfig _config;
	private readonly Dictionary<string, IDisposable> _subscribers;
	private readonly IFWFileService _fwFileService;
	private readonly IServiceScopeFactory _scopeFactory;
	private readonly IDeviceStateService _deviceStateService;
	private readonly IOptionsMonitor<DeviceManagementConfig> _deviceManagementOptionsMonitor;
	private readonly SharedCache _sharedCache;
	private readonly IEntityChangedBroker _entityChangedBroker;
	private readonly IDeviceHealthReporter _healthReporter;
	private readonly ICryptoService _cryptoService;
	private readonly IWebSocketConnectionManager _webSocketConnectionManager;
	private readonly Subject<IEnumerable<DeviceChangedModel>> _deviceSubject;
	private readonly ILicenseProvider _licenseProvider;

	private List<Tag> _tags => _sharedCache.GetTags();

	/// <summary>
	/// Read through the shared cache on every access rather than captured once.
	/// </summary>
	private ConcurrentDictionary<string, Device> deviceCache => _sharedCache.Devices;
	public bool IsInitialized { get; private set; }

	private object _lock = new object();
	private Dictionary<string, SemaphoreSlim> _currentSerials = new Dictionary<string, SemaphoreSlim>();

    public DeviceService(
		ILogger<DeviceService> logger,
		IOptions<DeviceManagementConfig> deviceMgntOptions,
		IServiceScopeFactory scopeFactory,
		IFWFileService fwFileService,
		IDeviceStateService deviceStateService,
		IOptionsMonitor<DeviceManagementConfig> deviceManagementOptionsMonitor,
		SharedCache cache,
		IEntityChangedBroker entityChangedBroker,
		IWebSocketConnectionManager webSocketConnectionManager,
		IDeviceHealthReporter healthReporter,
		ICryptoService cryptoService,
		ILicenseProvider licenseProvider
	) : base(logger)
	{
		_config = deviceMgntOptions.Value;
		_scopeFactory = scopeFactory;
		_fwFileService = fwFileService;
		_deviceSubject = new Subject<IEnumerable<DeviceChangedModel>>();
		_subscribers = new();
		_deviceManagementOptionsMonitor = deviceManagementOptionsMonitor;
		_sharedCache = cache;
		_entityChangedBroker = entityChangedBroker;
		_webSocketConnectionManager = webSocketConnectionManager;
		_deviceStateService = deviceStateService;
		_healthReporter = healthReporter;
		_cryptoService = cryptoService;
		_licenseProvider = licenseProvider;
	}

	/// <summary>
	/// The handlers are registered before IsInitialized is set, so a caller that sees it as true is
	/// already subscribed.
	/// </summary>
	public void Init()
	{
		_fwFileService.SubscribeRecentVersionChanges("DeviceService", Handle_VersionChanges);
		_deviceStateService.SubscribeStateTransition("DeviceService", transition =>
		{
			SetDeviceState(transition.DeviceId, transition.TargetOperatingState, transition.Progress);
		});
		_logger.LogInformation("- Init DeviceCache finished");
		_entityChangedBroker.EntitiesChanged += EntityChangedBroker_EntitiesChanged;
		this.IsInitialized = true;
	}

	/// <summary>
	/// The changed versions serve only the log count. Every cached device is rechecked.
	/// </summary>
	private void Handle_VersionChanges(IEnumerable<VersionChangedModel> versions)
    {
		_logger.LogDebug($"Updating FW VersionActuality ({versions.Count()} versions changed)");
		var devices = deviceCache.Values.ToArray();
		// update data
		var changedList = SetFWVersionInfo(devices);
		// notify about changes to the devices
		ReportNextSubjects(changedList);
	}

	/// <summary>
	/// Order: limit first, then tenant filter, then clone and sort. With a maximum set, the limit
	/// works on devices of all tenants.
	/// </summary>
	public IEnumerable<Device> GetAll(DeviceReadOptions props = DeviceReadOptions.AllProperties)
	{
		IEnumerable<Device> filtered = deviceCache.Values;
		filtered = ApplyMaxDeviceLimitation(filtered);
		filtered = ApplyTenantFilter(filtered);
		return GetClonedDevices(filtered, props);
	}

	/// <summary>
	/// Retrieves devices from the cache which match a filter expression.
	/// </summary>
	/// <param name="expr">The filter expression.</param>
	/// <returns></returns>
	public IEnumerable<Device> GetUnfiltered(System.Linq.Expressions.Expression<Func<Device, bool>> expr, DeviceReadOptions props = DeviceReadOptions.AllProperties)
	{
		var filtered = deviceCache.Values.AsQueryable();
		if (expr != null)
		{
			filtered = filtered.Where(expr);
		}
		var checkedDevices = ApplyMaxDeviceLimitation(filtered.ToList());
		return GetClonedDevices(checkedDevices, props);
	}

	/// <summary>
	/// Retrieves the device with the given serial number from the cache.
	/// </summary>
	/// <param name="serial">The serial number of the device.</param>
	/// <returns></returns>
	public Device GetUnfiltered(string serial, DeviceReadOptions props = DeviceReadOptions.AllProperties)
	{
		// Scans all values instead of a key lookup. SingleOrDefault throws if two cached devices
		// share the serial.
		return GetClonedDevices(deviceCache.Values.AsQueryable().Where(x => x.SerialNumber == serial), props).SingleOrDefault();
	}

	/// <summary>
	/// Null or empty ids are skipped with a warning, and unknown ids are left out silently. A
	/// duplicate id yields the device twice. The tenant filter is applied, but no maximum.
	/// </summary>
	public IEnumerable<Device> Get(IEnumerable<string> serials, DeviceReadOptions props = DeviceReadOptions.AllProperties)
	{
		var devices = new List<Device>();
		serials.ToList().ForEach(id =>
		{
			try
			{
				if (string.IsNullOrEmpty(id))
				{
					_logger.LogWarning("id null -> SKIP");
					return;
				}

				if (deviceCache.TryGetValue(id, out var device))
				{
					devices.Add(device);
				}
			}
			catch (Exception e)
			{
				_logger.LogError($"/S={{serial}} Cannot add device to result: {e.Message}", id);
			}
		});
		IEnumerable<Device> fenced = ApplyTenantFilter(devices);
		return GetClonedDevices(fenced, props);
	}

	private IEnumerable<Device> ApplyMaxDeviceLimitation(IEnumerable<Device> devices)
	{
		var max = MaxDeviceCount();
		if (max != null)
		{
			var sorting = GetDefaultSorting();
			devices = devices.AsQueryable().OrderBy(sorting).Take(max.Value);
		}
		return devices;
	}

	/// <summary>
	/// ITenantService is resolved from a fresh scope. The visible ids are copied to a list before
	/// the scope is disposed.
	/// </summary>
	private IEnumerable<Device> ApplyTenantFilter(IEnumerable<Device> devices)
	{
		using var scope = _scopeFactory.CreateScope();
		var tenantService = scope.ServiceProvider.GetRequiredService<ITenantService>();

		// Apply filter if needed
		if (tenantService.ApplyTenantFilter)
		{
			var tenantIds = tenantService.VisibleTenantIds.ToList();
			devices = devices.Where(x => tenantIds.Contains(x.DeviceMeta.TenantId)).ToList();
		}
		return devices;
	}

	/// <summary>
	/// Within one call, each tenant, type and tag is cloned once and shared by every device in the
	/// result. For example, 50 devices of one tenant get a single Tenant instance. The type must
	/// exist in the cache, because First throws when nothing matches.
	/// </summary>
	private IEnumerable<Device> GetClonedDevices(IEnumerable<Device> devices, DeviceReadOptions props)
	{
		var clonedList = new List<Device>();
		var tenants = new Dictionary<int, Tenant>();
		var devTypes = new Dictionary<int, DeviceType>();
		var tags = new Dictionary<int, Tag>();

		foreach (var d in devices)
		{
			// With ReadOnly the live cache instances are returned, so callers must not modify
			// them.
			if (props.HasFlag(DeviceReadOptions.ReadOnly))
			{
				// When getting readonly devices, we can skip cloning them, as we take them out of cached memory (which must not be changed!)
				clonedList.Add(d);
				continue;
			}

			// All optional properties are shallow-cloned (when needed), to prevent unwanted changes.
			// Properties which are always included however are assigned to the device clone BUT are not cloned themselves.
			// This is done mainly due to performance reasons, as properties like e.g. DeviceType don't need to be cloned.
			// When their names are changed, testcase Get_Should_Return_AllFields_By_Default in DeviceService_Should will fail.
			var clone = d.DeepClone();

			// TENANT
			if (props.HasFlag(DeviceReadOptions.Tenant))
			{
				var id = clone.DeviceMeta.TenantId;
				if (!tenants.ContainsKey(id))
				{
					tenants.Add(id, _sharedCache.Tenants[id].ClonePrimitives<Tenant>());
				}
				clone.DeviceMeta.Tenant = tenants[id];
			}
			else
			{
				clone.DeviceMeta.Tenant = null;
			}

			// DEVICE TYPE
			if (props.HasFlag(DeviceReadOptions.DeviceType))
			{
				if (!devTypes.ContainsKey(clone.DeviceTypeId))
					devTypes.Add(clone.DeviceTypeId, _sharedCache.DeviceTypes.Values.First(x => x.Id == clone.DeviceTypeId).ClonePrimitives<DeviceType>());

				clone.DeviceType = devTypes[clone.DeviceTypeId];
			}
			else
			{
				clone.DeviceType = null;
			}

			// TAGS - coupling table
			if (props.HasFlag(DeviceReadOptions.Tags) && clone.DeviceMeta.DeviceMetaTags != null)
			{
				// only clone, when there are tags assigned
				foreach (var link in clone.DeviceMeta.DeviceMetaTags)
				{
					if (!tags.ContainsKey(link.TagId))
					{
						tags.Add(link.TagId, _sharedCache.Tags[link.TagId].ClonePrimitives<Tag>());
					}
					link.Tag = tags[link.TagId];
				}
			}
			else
			{
				clone.DeviceMeta.DeviceMetaTags = null;
			}

			if (props.HasFlag(DeviceReadOptions.TransientStates))
			{
				// copy transient state siblings to the clone
				clone.DevTransient = d.DevTransient.Clone();
				clone.CurrentStates.Device = clone;     // copy DevTransient clone to summary class
			}
			else
			{
				clone.DevTransient = null;
			}
			// The clone starts without mutation flags. Later edits by the caller set the flags
			// that UpdateFlatDevices reads.
			clone.ResetMutation();

			clonedList.Add(clone);
		}

		// The result is ordered by CreatedAt. A null input comes back as null.
		return ApplySorting(clonedList);
	}

	/// <summary>
	/// The maximum amount of devices that are returned on <see cref="GetAll(DeviceReadOptions)"/>.
	/// If <c>null</c>, no maximum limitation is applied.
	/// <para>
	/// <b>Note</b>: the concrete sorting must be implemented with <see cref="DeviceService.ApplySorting(IEnumerable{Device})"/>! Either
	/// scroll to it's documentation and check for the suggested implementations, or implement your own sorting there.
	/// </para>
	/// </summary>
	/// <returns></returns>
	public int? MaxDeviceCount()
	{
		return null;
	}

	/// <summary>
	/// Get sorting for applyment to devices before they are limited by <see cref="MaxDeviceCount"/>.
	/// </summary>
	/// <returns></returns>
	public Expression<Func<Device, object>> GetDefaultSorting()
	{
		// Suggestion: as nearly all SQL providers use the default order by primary key, DB's may yield the same results every time,
		// while the in-memory cache is not.
		//
		// Use the primary key here to sort the devices and mimic the DB's retrieval behavior.
		return (e) => e.CreatedAt;
	}

	/// <summary>
	/// Applies the sorting for devices which are meant to be limited by <see cref="MaxDeviceCount()"/>. This is the perfect place for a custom sorting, like e.g. customer number.<br/>
	/// A good practice is to call <see cref="GetDefaultSorting"/> at the end of your sorting filter to prevent random behavior (like forgetting to sort), because this may cause malfunctions (for example devices
	/// which are also in the DC for some reason (twin application) do not show up).
	/// <example>
	/// <code>
	/// // sort by customer number at first, then default sorting
	///	return devices.OrderBy(device => device.CustomerNumber).ThenBy(GetDefaultSorting().Compile());
	/// </code>
	/// </example>
	/// </summary>
	/// <param name="devices">Devices to be sorted.</param>
	/// <returns></returns>
	public IEnumerable<Device> ApplySorting(IEnumerable<Device> devices)
	{
		if (devices == null)
			return devices;

		var sorting = GetDefaultSorting();
		return devices.OrderBy(sorting.Compile());
	}

	public Device Get(string serial, DeviceReadOptions props = DeviceReadOptions.AllProperties)
	{
		// Because of the tenant filter, a device of an invisible tenant also comes back as null
		// and is logged as not found.
		var found = Get(new string[] { serial }, props).FirstOrDefault();
		if (found == null)
			_logger.LogDebug("/S={serial} Device not found", serial);

		return found;
	}

	/// <summary>
	/// Returns cached instances, not clones. Their DeviceMeta, together with tags and tenant, is
	/// replaced by what the database holds.
	/// </summary>
	public IEnumerable<Device> GetByIds(IEnumerable<string> ids)
	{
		var devices = new List<Device>();
		var scope = _scopeFactory.CreateScope();
		var unitOfWork = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();
		var deviceMetaRepo = unitOfWork.GetRepository<DeviceMeta>();
		var tenantRepo = unitOfWork.GetRepository<Tenant>();

		ids.ToList().ForEach(id =>
		{
			if (deviceCache.TryGetValue(id, out var device))
			{
				device.DeviceMeta = deviceMetaRepo.Find(m => m.SerialNumber == device.SerialNumber, true,
					src => src
						.Include(a => a.DeviceMetaTags)
						.ThenInclude(b => b.Tag)
				);

				if (device.DeviceMeta != null)
				{
					device.DeviceMeta.Tenant = tenantRepo.Find(t => t.Id == device.DeviceMeta.TenantId, false);
				}

				devices.Add(device);
			}
		});
		devices = ApplyMaxDeviceLimitation(devices).ToList();
		devices = ApplyTenantFilter(devices).ToList();
		return devices;
	}

	public bool IsDeviceInCache(string deviceId)
	{
		return deviceCache.TryGetValue(deviceId, out _);
	}

	public bool HasRecentlyRegistered(string key)
	{
		if (deviceCache.TryGetValue(key, out var device))
		{
			// For example, with PollCycleSeconds 30, a device registered 12 s ago counts as
			// recent.
			return device.RegisteredAt != null && (DateTime.UtcNow - device.RegisteredAt.Value).TotalSeconds < _config.PollCycleSeconds;
		}
		return false;
	}

	public void UpdateTenant(Tenant tenant)
	{
		var availDevices = deviceCache.Values;
		var updatedDevices = availDevices.Where(v => v.DeviceMeta.TenantId == tenant.Id).ToList();
		updatedDevices.ForEach(d => d.DeviceMeta.Tenant = tenant);
		var changedList = updatedDevices.ToDictionary(d => d.SerialNumber, d => new DeviceChangedModel(DeviceMutationCode.DeviceMainChanged, d));

		ReportNextSubjects(changedList);
	}

	public IEnumerable<TenantDeviceCount> GetTentantDeviceAmounts()
	{
		var list = new List<TenantDeviceCount>();
		// Devices without meta are not counted for any tenant.
		var validDevices = deviceCache.Values.Where(x => x.DeviceMeta != null);
		var groups = validDevices.GroupBy(x => x.DeviceMeta.TenantId);
		foreach (var group in groups)
		{
			list.Add(new TenantDeviceCount
			{
				TenantId = group.First().DeviceMeta.TenantId,
				DeviceCount = group.Count()
			});
		}
		return list;
	}

	public void OnSettingsUpdated()
	{
		var allDevices = deviceCache.Values.ToList();
		var changedList = allDevices.ToDictionary(d => d.SerialNumber, d => new DeviceChangedModel(DeviceMutationCode.DeviceMainChanged, d));
		ReportNextSubjects(changedList);
	}

	/// <summary>
	/// Virtual so tests can fix the clock used by the threshold check.
	/// </summary>
	protected virtual DateTime GetNow()
	{
		return DateTime.UtcNow;
	}

	/// <summary>
	/// Writes to one serial are serialized by a per-serial semaphore. The action runs on a clone,
	/// and its changes reach the cache only through UpdateFlatDevice. Errors are logged and not
	/// rethrown, so the caller is not told about a failed save.
	/// </summary>
	public async Task UpdateFlatDeviceAsync(string serial, Action<Device> action, Dictionary<string, DeviceChangedModel> changedList = null)
	{
		SemaphoreSlim semaphore = null;
		try {
			semaphore = GetSemaphore(serial);
			await semaphore.WaitAsync();

			var cachedDevice = GetUnfiltered(serial, DeviceReadOptions.AllProperties);
			var isInit = false;
			if (cachedDevice == null)
			{
				// A serial not in the cache starts a new device with an encrypted default
				// password. The action must then set SerialNumber and a non-zero DeviceTypeId, or
				// the checks below reject it.
				cachedDevice = new Device() { Password = _cryptoService.Encrypt("Password")};
				isInit = true;
			}
			action(cachedDevice);

			// check essential properties
			if (isInit && cachedDevice != null)
			{
				if (string.IsNullOrEmpty(cachedDevice.SerialNumber))
				{
					throw new ArgumentException($"Device '{serial}' has no serial set. This should not ever happen.");
				}
				if (cachedDevice.DeviceTypeId == 0)
				{
					throw new ArgumentException($"Device '{serial}' has no deviceType. This should not ever happen.");
				}
			}

			UpdateFlatDevice(cachedDevice, changedList);
		} catch(Exception e) {
			_logger.LogError(e, "/S={serial} Unexpected error", serial);
		} finally {
			semaphore?.Release();
		}
	}

	private SemaphoreSlim GetSemaphore(string serial) {
		SemaphoreSlim semaphore;
		// Semaphores are created on demand under _lock, so two callers for the same serial always
		// receive the same instance.
		lock (_lock) {
			if (!_currentSerials.TryGetValue(serial, out semaphore)) {
				semaphore = new SemaphoreSlim(1);
				_currentSerials.Add(serial, semaphore);
			}
		}
		return semaphore;
	}

	public void UpdateFlatDevice(Device device, Dictionary<string, DeviceChangedModel> changedList = null)
	{
		UpdateFlatDevices(new[] { device }, changedList: changedList);
	}

	/// <summary>
	/// Devices with Id 0 are inserted. Devices with an Id and the DeviceMainChanged flag are
	/// updated. When changedList is null, a local list is built and published at the end; otherwise
	/// the caller owns publishing the list it passed in.
	/// </summary>
	public void UpdateFlatDevices(IEnumerable<Device> devices, bool isFromDc = false, Dictionary<string, DeviceChangedModel> changedList = null)
	{
		try
		{
			using var scope = _scopeFactory.CreateScope();
			using var unitOfWork = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();
			var deviceRepo = unitOfWork.GetRepository<Device>();

			// Update Devices
			var devicesToUpdate = devices.Where(x => (x.MutationCode & DeviceMutationCode.DeviceMainChanged) > 0 && x.Id != 0).ToList();
			var newDevices = devices.Where(x => x.Id == 0).ToList();
			var transientDirty = devices.Where(x => x.Id != 0 && (x.MutationCode & (
				DeviceMutationCode.DeviceMetaChanged |
				DeviceMutationCode.TransientMain |
				DeviceMutationCode.TransientDevCon |
				DeviceMutationCode.TransientDevConHub |
				DeviceMutationCode.TransientManaged |
				DeviceMutationCode.TransientHealthMonitorState
				)) > 0).Except(devicesToUpdate).ToList();

			// Runs before any write, so a token mismatch aborts the whole batch with nothing
			// saved. Devices from the DC (isFromDc) are dropped instead of throwing.
			ReduceConcurrentlyChanged(devicesToUpdate, throwIfChanged: !isFromDc);

			var transmitNow = false;
			if (changedList == null)
			{
				changedList = new Dictionary<string, DeviceChangedModel>();
				transmitNow = true;
			}

			// The type is cleared and an already stored DeviceMeta is detached on every device, so
			// neither is written along with the device rows.
			foreach (var device in devices)
			{
				device.DeviceType = null;
				if (device.DeviceMeta != null && device.DeviceMeta.Id != 0)
				{
					// avoid concurrency exceptions concerning DeviceMeta table
					device.DeviceMeta = null;
				}
			}

			if (devicesToUpdate.Any())
			{
				_logger.LogTrace("UpdateDevices, serials={serials} ...", string.Join(",", devicesToUpdate.Select(x => $"{x.SerialNumber}/{x.ConcurrencyToken}")));
			}
			deviceRepo.UpdateRange(devicesToUpdate);

			if (newDevices.Any())
			{
				_logger.LogInformation("Add devices, serials={serials} ...", string.Join(",", newDevices.Select(x => $"{x.SerialNumber}/{x.ConcurrencyToken}")));
			}
			deviceRepo.UpdateRange(newDevices);

			var hasNew = newDevices.Any();
			// After an insert the cache is not patched here; the refresh triggered by the saved
			// change updates it.
			unitOfWork.WithChangedEvent(hasNew).SaveChanges();
			if (!hasNew)
			{
				// only update the in-memory cache if no new device got added (because the UpdateBroadcast will refresh the memory cache)
				UpdateCacheInMemory(devicesToUpdate, changedList);
			}

			// Runs over all passed devices, not only the transient-dirty ones.
			RefreshTransientCache(devices, changedList);

			if (transmitNow)
			{
				ReportNextSubjects(changedList);
			}
		}
		catch (Exception e)
		{
			// Any failure reloads the whole cache from the database, recomputes firmware info,
			// publishes those changes and then rethrows, so the caller still sees the error.
			_logger.LogError(e, $"Error saving devices <{string.Join(",", devices.Select(x => x.SerialNumber))}>. Completely reload cache from DB.");
			_sharedCache.InitCache();
			var fwVersionChanges = SetFWVersionInfo(deviceCache.Values.ToArray());
			ReportNextSubjects(fwVersionChanges);

			throw;
		}
	}

	/// <summary>
	/// Trims the list in place. Devices missing from the cache are always dropped, even when
	/// throwIfChanged is true. Only a token mismatch can throw.
	/// </summary>
	private void ReduceConcurrentlyChanged(List<Device> updated, bool throwIfChanged)
	{
		var removeList = new List<Device>();
		foreach (var it in updated)
		{
			_sharedCache.Devices.TryGetValue(it.SerialNumber, out var cached);
			if (cached == null)
			{
				// If device does not exist in the cache, it could not be started device configuration or it had been deleted!
				removeList.Add(it);
				_logger.LogWarning("/S={serial} Device will not be updated since the device was removed from cache", it.SerialNumber);
			}
			else if (cached.ConcurrencyToken != it.ConcurrencyToken)
			{
				// If both concurrency tokens not match, the device could have been updated in or from outside.
				// In this case, it will be re-requested after every cached device-info (even for device properties) is checked
				// so all updated info will be queried.
				if (throwIfChanged)
					throw new DbUpdateConcurrencyException($"Concurrent changes on device '{it.SerialNumber}' detected. Write operation is canceled. Expected '{cached.ConcurrencyToken}', actual '{it.ConcurrencyToken}'");

				removeList.Add(it);
				_logger.LogWarning("/S={serial} Device will not be updated since the device was already modified when read from cache. Expected/Actual ({expectedToken}/{actualToken})", it.SerialNumber, cached.ConcurrencyToken, it.ConcurrencyToken);
			}
		}

		foreach (var d in removeList)
		{
			updated.Remove(d);
		}
	}

	/// <summary>
	/// Repeated changes for one serial merge their flags. For example, TransientDevCon followed by
	/// TransientMain gives one entry carrying both flags.
	/// </summary>
	private void AddChangedModel(Dictionary<string, DeviceChangedModel> changedList, Device device, DeviceMutationCode code)
	{
		if (!changedList.ContainsKey(device.SerialNumber))
		{
			changedList.Add(device.Key, new DeviceChangedModel(code, device));
		}
		else
		{
			var existing = changedList[device.SerialNumber];
			existing.MutationCode |= code;
		}
	}

	/// <summary>
	/// Only the changed entities are refreshed. On failure the whole cache is reloaded, and nothing
	/// is rethrown into the broker.
	/// </summary>
	protected virtual void EntityChangedBroker_EntitiesChanged(EntityChangedModel e)
	{
		try
		{
			_logger.LogDebug($"EntitiesChanged: {{deviceCount}} devices, {{tagCount}} tags, {{tenantCount}} tenants", e.Devices.Count, e.Tags.Count, e.Tenants.Count);
			var updatedDevices = _sharedCache.RefreshFromDb(e);
			ReportNextSubjects(updatedDevices);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, $"Error upading internal cache -> refresh totally");
			_sharedCache.InitCache();
			var fwVersionChanges = SetFWVersionInfo(deviceCache.Values.ToArray());
			ReportNextSubjects(fwVersionChanges);
			return;
		}
	}

	/// <summary>
	/// The writer's DevTransient object replaces the cached one, so both now share it. The
	/// operating state read before the swap is then written back onto that shared object. This
	/// keeps the state set through SetDeviceState from being overwritten by a writer's older copy.
	/// </summary>
	private void RefreshTransientCache(IEnumerable<Device> transientDirty, Dictionary<string, DeviceChangedModel> changedList)
	{
		foreach (var device in transientDirty)
		{
			if (deviceCache.TryGetValue(device.DeviceId, out var cached))
			{
				var lastOperatingState = cached.CurrentStates.OperatingState;
				// Internal Cache works pretty much on Device, so we need to translate all transient changes there.
				cached.DevTransient = device.DevTransient;
				if ((cached.MutationCode & (
					DeviceMutationCode.DeviceAdded |
					DeviceMutationCode.DeviceMainChanged |
					DeviceMutationCode.DeviceMetaChanged |
					DeviceMutationCode.DeviceDeleted |
					DeviceMutationCode.TransientManaged |
					DeviceMutationCode.TransientDevCon |
					DeviceMutationCode.TransientMain |
					DeviceMutationCode.TransientHealthMonitorState)) > 0)
				{
					AddChangedModel(changedList, device, device.MutationCode);
				}
				device.DevTransient.CurrentStates.OperatingState = lastOperatingState;

				SetFWVersionInfo(cached);
				device.DevTransient.ResetMutation();
			}
		}
	}

	/// <summary>
	/// The cached instance is kept and its values overwritten, so existing references to it stay
	/// valid.
	/// </summary>
	private void UpdateCacheInMemory(IEnumerable<Device> updatedDevices, Dictionary<string, DeviceChangedModel> changedList)
	{
		foreach (var device in updatedDevices)
		{
			if (deviceCache.TryGetValue(device.Key, out var cachedDevice))
			{
				// Update devices in cache
				cachedDevice.CopyFrom(device);
				cachedDevice.ResetMutation();
				AddChangedModel(changedList, device, DeviceMutationCode.DeviceMainChanged);
			}
		}
	}

	public bool IsConnectedToHub(string deviceId)
	{
		if (string.IsNullOrEmpty(deviceId))
			return false;

		return _webSocketConnectionManager.IsDeviceConnected(deviceId);
	}

	public Tag GetTag(int tagId)
	{
		return _tags.FirstOrDefault(x => x.Id == tagId)?.ClonePrimitives<Tag>();
	}

	public Tag GetTag(string name)
	{
		return _tags.FirstOrDefault(x => x.Name == name)?.ClonePrimitives<Tag>();
	}

	/// <summary>
	/// The same non-hub set is passed both as the updated list and as the untreated map. Each
	/// device therefore gets a single pass in the first loop.
	/// </summary>
	public void UpdateStates()
	{
		var changedList = new Dictionary<string, DeviceChangedModel>();

		var notHubDevices = deviceCache.Values.Where(x => !IsConnectedToHub(x.DeviceId));
		UpdateStates(changedList, notHubDevices, notHubDevices.ToDictionary(x => x.Id, x => x));
		ReportNextSubjects(changedList);
	}

	public void UpdateStates(IEnumerable<Device> updatedDevices, Dictionary<string, DeviceChangedModel> changedList)
	{
		// ToDictionary throws if two cached devices share an Id.
		var updatedHubDevices = deviceCache.Values.Where(x => !IsConnectedToHub(x.DeviceId)).ToDictionary(x => x.Id, x => x);
		UpdateStates(changedList, updatedDevices, updatedHubDevices);
	}

	/// <summary>
	/// Each device from updatedDevices is removed from untreated, so no device is evaluated twice.
	/// The remaining devices are evaluated with no update, so only their cached LastSignOfLive
	/// counts.
	/// </summary>
	private void UpdateStates(Dictionary<string, DeviceChangedModel> changedList, IEnumerable<Device> updatedDevices, Dictionary<int, Device> untreated)
	{
		// Update ConnectionStates for updated/incoming devices
		foreach (var updatedDevice in updatedDevices)
		{
			// Get device from intern cache
			if (deviceCache.TryGetValue(updatedDevice.SerialNumber, out var cachedDevice))
			{
				// Calc ConnectionState, which is based on several components
				// And update cache + notify all subscribers of state changes
				if (UpdateConnectionState(cachedDevice, updatedDevice, out var mut))
				{
					AddChangedModel(changedList, updatedDevice, mut);
				}
			}

			// mark as 'done'
			if (untreated.ContainsKey(updatedDevice.Id))
			{
				untreated.Remove(updatedDevice.Id);
			}
		}

		// Check every device (not updated) and verify that its state has not been changed!
		foreach (var cachedDevice in untreated.Values)
		{
			// Calc ConnectionState, which is based on several components
			// And update cache + notify all subscribers of state changes
			if (UpdateConnectionState(cachedDevice, null, out var mut))
			{
				_logger.LogDebug($"/S={{serial}} Detected state change on non DC-found device to {{operatingState}}/{{connectionState}}", cachedDevice.SerialNumber, cachedDevice.CurrentStates.OperatingState, cachedDevice.CurrentStates.ConnectionState);
				AddChangedModel(changedList, cachedDevice, mut);
			}
		}
	}

	/// <summary>
	/// This will ONLY operate on ConnectionState!
	/// </summary>
	/// <param name="cachedDevice"></param>
	/// <param name="updatedDevice"></param>
	/// <returns></returns>
	protected bool UpdateConnectionState(Device cachedDevice, Device updatedDevice, out DeviceMutationCode mutationCode)
	{
		mutationCode = DeviceMutationCode.NONE;
		var lastState = cachedDevice.CurrentStates.ConnectionState;
		try
		{
			var newState = GetConnectionState(cachedDevice, updatedDevice); // 0.4ms
			if (newState != lastState)
			{
				// Set state change also in DeviceTransient object - otherwise the transient transit call will not recognize a change and NOT notify subscribers!
				SetDeviceConnectionState(cachedDevice, newState);
				if (newState == ConnectionState.Disconnected)
					_healthReporter.TrackOfflineTransition(cachedDevice.SerialNumber);
				else
					_healthReporter.TrackOnlineTransition(cachedDevice.SerialNumber);

				var d = updatedDevice ?? cachedDevice;

				d.CurrentStates.ConnectionState = newState;

				mutationCode |= DeviceMutationCode.TransientDevCon;
			}
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, $"{cachedDevice.LOG_FORMAT} UpdateConnectionState: Failed to get the connection State of device -> exception thrown", cachedDevice.SerialNumber, cachedDevice.Address, cachedDevice.Description);
		}

		return lastState != cachedDevice.CurrentStates.ConnectionState;
	}

	/// <summary>
	/// True only when entering any state of Mask_Responding from outside it, not while moving
	/// between responding states.
	/// </summary>
	private static bool HasChangedToResponding(OperatingState oldOperatingState, OperatingState newOperatingState)
	{
		return
			// flag is set in new state
			((newOperatingState & RespondingStates) > 0) &&
			// but not in old state
			((oldOperatingState & RespondingStates) == 0);
	}

	/// <summary>
	/// All or nothing: if any id is missing, including when a duplicate id makes the count differ,
	/// nothing is deleted and false is returned. Without includingRegistrations, the meta of a
	/// registered device is kept.
	/// </summary>
	public bool RemoveDevices(string[] deviceIds, bool includingRegistrations = false)
	{
		var changedList = new List<DeviceChangedModel>();
		using (var scope = _scopeFactory.CreateScope())
		using (var unitOfWork = scope.ServiceProvider.GetService<IUnitOfWork>())
		{
			var deviceRepo = unitOfWork.GetRepository<Device>();
			var metaRepo = unitOfWork.GetRepository<DeviceMeta>();
			var regRepo = unitOfWork.GetRepository<DeviceRegistration>();

			var devs = deviceRepo.FindAll(x => deviceIds.Contains(x.SerialNumber), false, x => x.Include(t => t.DeviceMeta.DeviceRegistration)).ToList();
			if (devs.Count() != deviceIds.Length)
			{
				_logger.LogWarning("Devices <" + string.Join(",", deviceIds.Except(devs.Select(x => x.Key))) + "> don't exist - abort deletion!");
				return false;
			}

			foreach (var device in devs)
			{
				if (!includingRegistrations)
				{
					bool hasRegistration = device.DeviceMeta.DeviceRegistration != null;
					if (hasRegistration)
					{
						// break cross-reference. This way, the registration may be deleted first.
						device.DeviceMeta = null;
					}
					deviceRepo.Delete(device);
					if (!hasRegistration)
					{
						// delete meta only if no registration is deleted
						metaRepo.Delete(device.DeviceMeta);
					}
				}
				else
				{
					if (device.DeviceMeta.DeviceRegistration != null)
					{
						regRepo.Delete(device.DeviceMeta.DeviceRegistration);
					}
					deviceRepo.Delete(device);
					metaRepo.Delete(device.DeviceMeta);
				}
				changedList.Add(new DeviceChangedModel(DeviceMutationCode.DeviceDeleted, null, device));

				_logger.LogDebug(device.LOG_FORMAT + " deleted device", device.SerialNumber, device.Address, device.Description);
			}

			unitOfWork.SaveChanges();
			return true;
		}
	}

	/// <summary>
	/// Returns only devices whose version info changed, keyed by serial. A serial passed twice
	/// makes Add throw.
	/// </summary>
	private Dictionary<string, DeviceChangedModel> SetFWVersionInfo(params Device[] devices)
	{
		// This affects FW VERSIONACTUALITY info and RELEASE NOTES info in every device (MAIN information)
		// All change events are reported in one event
		var changedList = new Dictionary<string, DeviceChangedModel>();
		foreach (var device in devices)
		{
			if (_fwFileService.UpdateVersionInfos(device))
			{
				changedList.Add(device.SerialNumber, new DeviceChangedModel(DeviceMutationCode.DeviceMetaChanged, device));
			}
		}
		return changedList;
	}

	/// <summary>
	/// Precedence: Restarting always means Disconnected, even with a hub connection. After that, a
	/// hub connection means Connected. Otherwise the last sign of life decides.
	/// </summary>
	private ConnectionState GetConnectionState(Device cachedDevice, Device updatedDevice)
	{
		if (cachedDevice.CurrentStates.OperatingState == OperatingState.Restarting)
			return ConnectionState.Disconnected;

		if (IsConnectedToHub(updatedDevice?.DeviceId))
			return ConnectionState.Connected;

		var thresHoldExceeded = IsThresholdExceeded(cachedDevice, updatedDevice, _config.StatusConnectedThreshold);
		if (thresHoldExceeded)
			return ConnectionState.Disconnected;

		return ConnectionState.Connected;
	}

    /// <summary>
    /// The just-found value wins over the cached one. With a threshold of 60 and a last sign of
    /// life 90 s ago, 90 &gt; 60, so the threshold is exceeded. With no value at all, MinValue is
    /// used and the result is always exceeded.
    /// </summary>
    private bool IsThresholdExceeded(Device cachedDevice, Device justFoundDevice, int threshold)
	{
		var lastSignOfLive = DateTime.MinValue;
		if (justFoundDevice != null && justFoundDevice.LastSignOfLive.HasValue)
			lastSignOfLive = justFoundDevice.LastSignOfLive.Value;
		else if (cachedDevice != null && cachedDevice.LastSignOfLive.HasValue)
			lastSignOfLive = cachedDevice.LastSignOfLive.Value;

		var overdue = GetNow() - lastSignOfLive;
		var exceeded = overdue > TimeSpan.FromSeconds(threshold);
		return exceeded;
	}

	/// <summary>
	/// OnCompleted comes first, so subscribers with an onCompleted callback receive it before their
	/// subscription is disposed.
	/// </summary>
	public void Dispose()
	{
		_deviceSubject?.OnCompleted();
		foreach (var item in _subscribers.ToList())
		{
			UnsubscribeDeviceChanges(item.Key);
		}
	}

	private void SetDeviceState(string deviceId, OperatingState desiredState, int? progress = null)
	{
		if (!deviceCache.TryGetValue(deviceId, out Device cached))
		{
			_logger.LogError($"/S={{serial}} Cannot set state <{{desiredState}}> as device could not be found", deviceId, desiredState);
			return;
		}

		SetDeviceState(cached, desiredState, progress);
	}

	private void SetDeviceConnectionState(Device cachedDevice, ConnectionState newConnectionState)
	{
		_deviceStateService.LogStateTransition(cachedDevice, newConnectionState);
		cachedDevice.CurrentStates.ConnectionState = newConnectionState;
	}

	/// <summary>
	/// Action states get an ActionInfo and passive states clear it. A null progress is stored as 0.
	/// Publishing happens only on a state change or when progress is given. For example,
	/// DownloadingFW repeated with progress 40 publishes TransientManaged without TransientMain.
	/// </summary>
	protected void SetDeviceState(Device device, OperatingState desiredState, int? progress)
	{
		var oldState = device.CurrentStates.OperatingState;
		var changedFlags = oldState != desiredState ? DeviceMutationCode.TransientMain : DeviceMutationCode.NONE;

		switch (desiredState)
		{
			case OperatingState.None:
			case OperatingState.Idle:
			case OperatingState.Busy:
			case OperatingState.ScreenOff:
			case OperatingState.Standby:
			case OperatingState.OfflinePending:
			case OperatingState.Presenting:
			case OperatingState.AdminMessageDisplay:
				device.CurrentStates.CurrentAction = null;
				break;
			case OperatingState.Restarting:
			case OperatingState.RestartPending:
			case OperatingState.DownloadingFW:
			case OperatingState.ProgrammingFW:
			case OperatingState.ErasingOldFW:
			case OperatingState.CBVZRestarting:
			case OperatingState.CBVZDownloadingFW:
			case OperatingState.CBVZProgrammingFW:
			case OperatingState.CBVZErasingOldFW:
			case OperatingState.UpdatingSubComponentFW:
			case OperatingState.PendingDownload:

				if (device.CurrentStates.CurrentAction == null)
				{
					device.CurrentStates.CurrentAction = new ActionInfo();
				}

				if (desiredState == OperatingState.Restarting)
				{
					// Set connection-Info to false to prevent caching before
					// device is really offline (can be up to 1 min s. specification)
					SetDeviceConnectionState(device, ConnectionState.Disconnected);
				}
				break;
			default:
				_logger.LogError($"It seems you have forgotten case <{desiredState}> after refactoring. Device <{device.DeviceId}>");
				break;
		}

		device.CurrentStates.OperatingState = desiredState;

		if (device.CurrentStates.CurrentAction != null)
		{
			device.CurrentStates.CurrentAction.Progress = progress == null ? 0 : (int)progress;
			changedFlags |= DeviceMutationCode.TransientManaged;
		}

		if (HasChangedToResponding(oldState, device.CurrentStates.OperatingState))
		{
			changedFlags |= DeviceMutationCode.TransientHealthMonitorState;
		}

		if (oldState != device.CurrentStates.OperatingState || progress != null)
		{
			ReportNextSubject(device, changedFlags);
		}
	}

	/// <summary>
	/// Publishes a fresh clone, not the cache instance.
	/// </summary>
	private void ReportNextSubject(Device device, DeviceMutationCode changedFlags)
	{
		_deviceSubject.OnNext(new List<DeviceChangedModel>() {
			new DeviceChangedModel(changedFlags, GetUnfiltered(device.SerialNumber))
		});
	}

	/// <summary>
	/// Clones are fetched without the tenant filter. An entry whose serial is no longer cached
	/// keeps the Device it was created with.
	/// </summary>
	public void ReportNextSubjects(Dictionary<string, DeviceChangedModel> changedList)
	{
		if (changedList.Any())
		{
			var clones = GetUnfiltered(x => changedList.Keys.Contains(x.SerialNumber));
			foreach (var clone in clones)
			{
				changedList[clone.SerialNumber].Device = clone;
			}

			_deviceSubject.OnNext(changedList.Values);
		}
	}

	public void UnsubscribeDeviceChanges(string subscriberName)
	{
		lock (_subscribers)
		{
			if (!_subscribers.ContainsKey(subscriberName))
				return;

			_subscribers[subscriberName].Dispose();
			_subscribers.Remove(subscriberName);
		}
	}

	/// <summary>
	/// The first registration for a name wins. Later calls with the same name are ignored without
	/// replacing the callback.
	/// </summary>
	public void SubscribeDeviceChanges(string subscriberName, Action<IEnumerable<DeviceChangedModel>> callback, Action onCompleted = null)
	{
		lock (_subscribers)
		{
			if (_subscribers.ContainsKey(subscriberName))
				return;

			var subscriber = onCompleted == null ?
				_deviceSubject.Subscribe(callback)
				: _deviceSubject.Subscribe(callback, onCompleted);

			_subscribers.Add(subscriberName, subscriber);
		}
	}

	public List<string> GetModels()
	{
		// Goes through GetAll, so only models of visible tenants are listed. Distinct compares
		// case-sensitively.
		return GetAll().Where(x => !string.IsNullOrEmpty(x.Model)).Select(x => x.Model).Distinct().ToList();
	}
}
