/*
 * Keeps an in-memory cache of device registrations keyed by MAC address, loads it from the
 * database at start-up and keeps it in step with the database. It also pushes access-permission
 * summaries to connected web-app hub clients. InitAsync must run first: it subscribes to client
 * connections, fills the cache, and then listens for entity-change events that refresh or drop
 * cached entries. Bulk permission updates, add/update, delete, secret changes and Excel import
 * each open their own DI scope for a unit of work and save. The permission, add/update and delete
 * paths then call PublishRegistrationSummary, so all-tenant clients get a global summary and
 * tenant-restricted clients get one for their own tenants. Lookups try the cache first, fall back
 * to the database and cache what they find.
 */
using System.Collections.Concurrent;
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using LorviRio.MgmtTool.Api.Extensions;
using LorviRio.MgmtTool.Api.Controllers;
using LorviRio.MgmtTool.Api.Hubs.DeviceState;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Dal;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Interfaces;
using LorviRio.MgmtTool.Dal.Models;
using ExcelDataReader;
using Microsoft.AspNetCore.Http;
using LorviRio.MgmtTool.Shared.Const;
using LorviRio.MgmtTool.Api.Dto;
using LorviRio.MgmtTool.Api.Services.Firmware;

namespace LorviRio.MgmtTool.Api.Services.DeviceHub.Onboarding;

public class DeviceRegistrationManager : MtBaseService, IDeviceRegistrationManager
{
  /// <summary>
  /// Keyed by MAC address only, so any lookup by serial number has to scan every cached value.
  /// </summary>
  private ConcurrentDictionary<string, DeviceRegistrationInfo> _registrationCache;
  private readonly IServiceScopeFactory _scopeFactory;
  private readonly IHubContext<WebAppHub, IWebAppHubClient> _hubContext;
  private readonly IHubClientInfoProvider _hubClientInfoProvider;
  private readonly IMacListParser _macListParser;
  private readonly IEntityChangedBroker _entityChangedBroker;
  /// <summary>
  /// Filled lazily by the Mapper property on first access.
  /// </summary>
  private IMapper? _mapper;

  public DeviceRegistrationManager(ILogger<DeviceRegistrationManager> logger, IServiceScopeFactory scopeFactory,
    IHubContext<WebAppHub, IWebAppHubClient> hubContext, IHubClientInfoProvider hubClientInfoProvider,
    IMacListParser macListParser, IEntityChangedBroker entityChangedBroker) : base(logger)
  {
    _scopeFactory = scopeFactory;
    _registrationCache = new ConcurrentDictionary<string, DeviceRegistrationInfo>();
    _hubContext = hubContext;
    _hubClientInfoProvider = hubClientInfoProvider;
    _macListParser = macListParser;
    _entityChangedBroker = entityChangedBroker;
  }

  public IMapper Mapper
  {
    get
    {
      // Resolved from a newly created scope on first use and reused afterwards. If GetService
      // returns null, the field stays null and the next access tries again.
      _mapper ??= _scopeFactory.CreateScope().ServiceProvider.GetService<IMapper>();
      return _mapper;
    }
  }

  /// <summary>
  /// The order matters. The client subscription comes first so that connecting clients get a
  /// summary. The cache is loaded next. The change handler is attached last, so change events
  /// raised before this point are not seen by the cache.
  /// </summary>
  public async Task InitAsync()
  {
    // Each client registration reported by the provider receives an initial summary through
    // ApplyToClient.
    _hubClientInfoProvider.SubscribeClientConnection(
      clientRegistration => ApplyToClient(clientRegistration)
    );
    await InitRegistrationCache();
    _entityChangedBroker.EntitiesChanged += EntityChangedBroker_EntitiesChanged;
    _logger.LogInformation("- Init finished");
  }

  /// <summary>
  /// Refreshes cached entries for the serials named in a change event. Deletions are removed by
  /// serial. All other serials are reloaded from the database through their DeviceMeta and written
  /// under the registration's MAC key. Events that carry neither registrations nor metas return at
  /// once without opening a scope.
  /// </summary>
  protected virtual void EntityChangedBroker_EntitiesChanged(EntityChangedModel e)
  {
    if (!e.Registrations.Any() && !e.Metas.Any()) return;
    // Union drops duplicates according to the element type's equality, so the same serial can
    // still appear twice if the two items are not equal.
    var updatedSerials = e.Metas.Union(e.Registrations);
    _logger.LogDebug("RegistrationCache update of <{count}> entries -> refresh in-memory registrations",
      updatedSerials.Count());

    using IServiceScope scope = _scopeFactory.CreateScope();
    var repo = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();
    var metaRepo = repo.GetRepository<DeviceMeta>();
    // One query loads every affected meta together with its registration, keyed by serial.
    // ToDictionary throws if two loaded registrations share a serial.
    var registrations = metaRepo
      .FindAll(x => updatedSerials.Select(v => v.SerialNumber).Contains(x.SerialNumber),
        false, t => t.Include(x => x.DeviceRegistration))
      .Where(x => x.DeviceRegistration != null)
      .Select(x => x.DeviceRegistration!)
      .ToDictionary(x => x.SerialNumber, x => x);

    foreach (var reg in updatedSerials)
    {
      if (reg.IsDelete)
      {
        // The MAC key is not known for a deleted serial, so it is found by scanning the cached
        // values. Only the first entry with that serial is removed.
        DeviceRegistrationInfo? info = _registrationCache.Values.FirstOrDefault(x => x.SerialNumber == reg.SerialNumber);
        if (info != null)
          _registrationCache.TryRemove(info.MacAddress, out var removed);
        continue;
      }

      // A serial whose meta is missing or has no registration leaves the cache unchanged.
      if (!registrations.TryGetValue(reg.SerialNumber, out var update) || update == null)
        continue;
      var mapped = Mapper.Map<DeviceRegistrationInfo>(update);

      // TryUpdate replaces the entry only while it still equals the value just read. If another
      // caller replaced it in between, this refresh is dropped.
      if (_registrationCache.TryGetValue(update.MacAddress, out var cached))
        _registrationCache.TryUpdate(update.MacAddress, mapped, cached);
      else
        _registrationCache.TryAdd(update.MacAddress, mapped);
    }
  }

  private DeviceRegistrationSummaryDto GetSummary(bool notification, bool reloadListData)
  {
    // HighlightMenuItem is set when any cached registration is Undefined or Restricted.
    // DisplayNotification is set only when some registration is Undefined and the caller asks for
    // a notification. For example, one Restricted entry, no Undefined entry and notification true
    // give highlight true and display false.
    var undefinedAccessPermissions = _registrationCache.Any(
      i => i.Value.AccessPermission == DeviceAccessPermission.Undefined);
    var deniedAccessPermissions =
      _registrationCache.Any(i => i.Value.AccessPermission == DeviceAccessPermission.Restricted);


    return new DeviceRegistrationSummaryDto()
    {
      HighlightMenuItem = undefinedAccessPermissions || deniedAccessPermissions,
      DisplayNotification = undefinedAccessPermissions & notification,
      ReloadListData = reloadListData
    };
  }

  /// <summary>
  /// Applies the same flag rules as GetSummary, limited to entries whose TenantId is in tenantIds.
  /// An empty list gives false for both flags, and ReloadListData is passed through.
  /// </summary>
  private DeviceRegistrationSummaryDto GetSummaryForTenants(List<int> tenantIds, bool notification, bool reloadListData)
  {
    List<KeyValuePair<string, DeviceRegistrationInfo>> registrationsForTenants = _registrationCache
      .Where(r => tenantIds.Contains(r.Value.TenantId) )
      .ToList();

    var undefinedAccessPermissions = registrationsForTenants.Any(
      i => i.Value.AccessPermission == DeviceAccessPermission.Undefined);
    var deniedAccessPermissions =
      registrationsForTenants.Any(i => i.Value.AccessPermission == DeviceAccessPermission.Restricted);

    return new DeviceRegistrationSummaryDto()
    {
      HighlightMenuItem = undefinedAccessPermissions || deniedAccessPermissions,
      DisplayNotification = undefinedAccessPermissions & notification,
      ReloadListData = reloadListData
    };
  }

  /// <summary>
  /// Sends the initial summary to one connection without a notification and with reload set.
  /// All-tenant clients get the global summary, and other clients get the summary for their own
  /// tenant ids.
  /// </summary>
  private async void ApplyToClient(ClientRegistration clientRegistration)
  {
    var client = _hubContext.Clients.Client(clientRegistration.ConnectionId);
    
    if (clientRegistration.AllTenants)
    {
      await client?.OnDeviceRegistrationChanged(GetSummary(false, true))!;
    }
    else
    {
      await client?.OnDeviceRegistrationChanged(GetSummaryForTenants(clientRegistration.TenantIds, false, true))!;
    }
  }

  /// <summary>
  /// Reads every registration with its DeviceMeta inside a scope that is disposed before the method
  /// returns.
  /// </summary>
  private async Task<List<DeviceRegistration>> ReadDeviceRegistrationsAsync()
  {
    using var scope = _scopeFactory.CreateScope();
    var repo = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();
    var registrationRepo = repo.GetRepository<DeviceRegistration>();
    var results = await registrationRepo.GetAllAsync(true, t => t.Include(x => x.DeviceMeta));
    return results.ToList();
  }

  private async Task InitRegistrationCache()
  {
    List<DeviceRegistration> registrations = await ReadDeviceRegistrationsAsync();

    // TryAdd keeps the first registration read for a MAC, and later rows with the same MAC are
    // ignored.
    registrations.ForEach(r => { _registrationCache.TryAdd(r.MacAddress, Mapper.Map<DeviceRegistrationInfo>(r)); });

    _logger.LogDebug($"Loaded {registrations.Count} device-registrations from database");
  }

  /// <summary>
  /// The tenant-specific sends run inside an async lambda passed to List.ForEach, which does not
  /// await them, so this method can return before those messages are sent.
  /// </summary>
  protected virtual async Task PublishRegistrationSummary(bool notification, bool reload, List<int> affectedTenants)
  {
    // First notify all clients with all-tenant access and
    await _hubContext.Clients.Clients(WebAppHub.GetClientsWithAllTenantAccess()).OnDeviceRegistrationChanged(GetSummary(notification, reload));

    // then notify all clients with access to specific tenant-groups; only affected tenants in this group.
    WebAppHub.GetRegistrationsForSpecificTenantAccess()
      .ForEach(async clientRegistration =>
      {
        // A client is notified only if its tenants overlap the affected ones. For example, client
        // tenants [3,7] with affected [7] are notified, while affected [5] sends nothing to that
        // client.
        if (affectedTenants.Any(at => clientRegistration.TenantIds.Contains(at)))
        {
          IWebAppHubClient client = _hubContext.Clients.Client(clientRegistration.ConnectionId);
          await client.OnDeviceRegistrationChanged(GetSummaryForTenants(clientRegistration.TenantIds, notification, reload));
        }
      });
  }

  /// <summary>
  /// Sets the requested access permission on the registrations with the given ids and ensures
  /// metadata for their serials with the payload's tenant and tags. It then saves and publishes a
  /// reload. Finally it returns each registration's info through GetRegistrationInfo, which reads
  /// the cache and falls back to the database.
  /// </summary>
  public async Task<List<DeviceRegistrationInfo>> UpdateRegistrations(BulkRegistrationActionPayloadDto dto)
  {
    List<DeviceRegistrationInfo> updatedRegistrations = new List<DeviceRegistrationInfo>();
    using (var scope = _scopeFactory.CreateScope())
    {
      var repo = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();
      var registrationRepo = repo.GetRepository<DeviceRegistration>();
      var deviceMetaService = scope.ServiceProvider.GetRequiredService<IDeviceMetaService>();
      List<int> affectedTenants = new();
      var dbRegistrations = registrationRepo.FindAll(
        x => dto.RegistrationIds.Contains(x.Id), false,
        t => t.Include(x => x.DeviceMeta.DeviceMetaTags)
          .ThenInclude(r => r.Tag));
      // The meta service is resolved from the same scope and receives every selected serial in one
      // call, together with the payload tenant and tags.
      deviceMetaService.GetOrCreateMetaDatas(
        dbRegistrations.Select(x => x.SerialNumber).ToList(),
        dto.TenantId, dto.Tags);

      bool undefinedAccessPermissionStillPresent = false;
      List<DeviceRegistrationInfo> mappedRegistrations = Mapper.Map<List<DeviceRegistrationInfo>>(dbRegistrations);
      foreach (DeviceRegistration registration in dbRegistrations)
      {
        // Checked before the permission is overwritten, so the notification flag reflects whether
        // any selected registration was still Undefined before this update.
        undefinedAccessPermissionStillPresent |= registration.AccessPermission == DeviceAccessPermission.Undefined;
        registration.AccessPermission = dto.AccessPermission;
        // A registration without a meta is counted toward the unassigned tenant, so clients of
        // that tenant are still told to reload.
        affectedTenants.Add(registration.DeviceMeta?.TenantId ?? TenantConst.UNASSIGNED_TENANT_ID); // Prefetched
      }

      repo.SaveChanges();
      // Distinct keeps each tenant once when matching clients against the affected list.
      await PublishRegistrationSummary(undefinedAccessPermissionStillPresent, true, affectedTenants.Distinct().ToList());
      foreach (DeviceRegistration updatedRegistration in dbRegistrations)
      {
        updatedRegistrations.Add(GetRegistrationInfo(updatedRegistration.MacAddress));
      }
    }

    return updatedRegistrations;
  }

  /// <summary>
  /// Sorts the incoming entries into new and existing by whether their MAC is cached. With persist
  /// set, it writes both groups onto DeviceMeta registrations and saves. It then always publishes a
  /// summary, with reload equal to persist. The cache itself is not written here. Exceptions are
  /// logged once per serial and are not rethrown.
  /// </summary>
  public async Task AddOrUpdateRegistrations(IEnumerable<DeviceRegistrationInfo> registrations, bool persist = false,
    bool userAction = false, bool resetNotificationFlag = false)
  {
    var newRegistrations = new List<DeviceRegistrationInfo>();
    var existingRegistrations = new List<DeviceRegistrationInfo>();
    bool includesUndefinedAccessPermissionState = false;
    List<int> affectedTenants = new();
    try
    {
      foreach (DeviceRegistrationInfo registration in registrations)
      {
        if (_registrationCache.ContainsKey(registration.MacAddress))
        {
          existingRegistrations.Add(registration);
        }
        else
        {
          newRegistrations.Add(registration);
        }

        // Tenants are collected from every incoming entry, even when nothing is persisted.
        affectedTenants.Add(registration.TenantId);
      }

      var addAlerts = newRegistrations.Any();
      var updateAlerts = existingRegistrations.Any();

      if (persist && (addAlerts || updateAlerts))
      {
        using (var scope = _scopeFactory.CreateScope())
        {
          var repo = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();
          var deviceMetaService = scope.ServiceProvider.GetRequiredService<IDeviceMetaService>();
          foreach (DeviceRegistrationInfo updatedRegistration in existingRegistrations)
          {
            DeviceMeta deviceMeta =
              deviceMetaService.GetOrCreateMetaData(updatedRegistration.SerialNumber, updatedRegistration.TenantId,
                updatedRegistration.Tags);
            // A meta without a registration gets a new entity, which the mapper then fills from
            // the incoming info.
            if (deviceMeta.DeviceRegistration is null)
              deviceMeta.DeviceRegistration = new DeviceRegistration();
            Mapper.Map(updatedRegistration, deviceMeta.DeviceRegistration);
            // With resetNotificationFlag set, OnboardingNotificationSent is cleared after mapping,
            // so the mapped value is overridden.
            if (resetNotificationFlag)
            {
              deviceMeta.DeviceRegistration.OnboardingNotificationSent = false;
            }
          }

          foreach (DeviceRegistrationInfo newRegistration in newRegistrations)
          {
            DeviceMeta deviceMeta =
              deviceMetaService.GetOrCreateMetaData(newRegistration.SerialNumber, newRegistration.TenantId,
                newRegistration.Tags);
            if (deviceMeta.DeviceRegistration is null)
              deviceMeta.DeviceRegistration = new DeviceRegistration();
            Mapper.Map(newRegistration, deviceMeta.DeviceRegistration);
            // Only new entries are checked for Undefined, so updates to existing registrations
            // never raise a notification. For example, two new Permitted entries leave the flag
            // false.
            includesUndefinedAccessPermissionState |=
              deviceMeta.DeviceRegistration.AccessPermission == DeviceAccessPermission.Undefined;
          }

          await repo.SaveChangesAsync();
        }
      }

      // For example, a persisted new Undefined entry with userAction false publishes with
      // notification true. The same entry with userAction true publishes with notification false.
      await PublishRegistrationSummary(includesUndefinedAccessPermissionState && !userAction, persist, affectedTenants.Distinct().ToList());
    }
    catch (Exception e)
    {
      foreach (var item in registrations)
      {
        _logger.LogError(e, "/S={serial} Failed to add/update registrations", item.SerialNumber);
      }
    }
  }

  /// <summary>
  /// For each entry, it loads the meta by serial together with its device and registration. The
  /// meta is deleted only when no Device with that serial exists. The meta's registration and any
  /// registration with the entry's MAC are deleted. One save follows the loop, and then a reload is
  /// published to the entries' tenants. It returns true when the save reports changed rows, and
  /// false when no rows changed or when anything throws.
  /// </summary>
  public async Task<bool> DeleteRegistrations(DeviceRegistrationInfo[] registrations)
  {
    try
    {
      using (var scope = _scopeFactory.CreateScope())
      {
        var repo = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();
        var registrationRepo = repo.GetRepository<DeviceRegistration>();
        var metaDataRepo = repo.GetRepository<DeviceMeta>();
        var devicesRepo = repo.GetRepository<Device>();
        int deleted = 0;
        for (int i = 0; i < registrations.Length; i++)
        {
          DeviceRegistrationInfo registrationToDelete = registrations[i];
          var metaData = metaDataRepo.Find(x => x.SerialNumber == registrationToDelete.SerialNumber,
            false, 
            t => t
              .Include(x => x.Device)
              .Include(x => x.DeviceRegistration));
          var device = devicesRepo.Where(dr => dr.SerialNumber == registrationToDelete.SerialNumber);
          // If no meta matches the serial, metaData is null and this line throws. The catch below
          // then returns false, and nothing from the batch has been saved.
          metaData.Tenant = null;  // to prevent response-serializing problems - when tests returns the deleted objects

          // The device query runs here. A serial that still has a Device keeps its meta, and only
          // its registrations are removed.
          if (!device.Any())
            metaDataRepo.Delete(metaData);
          registrationRepo.Delete(metaData.DeviceRegistration );
          registrationRepo.DeleteWhere(r => r.MacAddress == registrationToDelete.MacAddress);
        }

        // The deletes from every entry are saved in one call, and its returned count decides the
        // method's result.
        deleted = await repo.SaveChangesAsync();
        await this.PublishRegistrationSummary(false, true, 
          registrations.Select(r => r.TenantId).Distinct().ToList());
        return deleted > 0;
      }
    }
    catch (Exception e)
    {
      foreach (var registration in registrations)
      {
        _logger.LogError(e, "/S={serial} Failed to add/update registrations", registration.SerialNumber);
      }
      return false;
    }
  }

  /// <summary>
  /// Returns null both when no registration matches and when the query throws. The exception is
  /// logged and not rethrown.
  /// </summary>
  private DeviceRegistration? GetFromDb(string macAddress)
  {
    try
    {
      using (var scope = _scopeFactory.CreateScope())
      {
        var repo = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();
        var registrationRepo = repo.GetRepository<DeviceRegistration>();
        return registrationRepo.Find(x => x.MacAddress == macAddress, false,
          t => t.Include(x => x.DeviceMeta));
      }
    }
    catch (Exception e)
    {
      _logger.LogError(e, "{mac} Unexpected error in readin fresh from DB", macAddress);
    }

    return null;
  }

  /// <summary>
  /// Returns false when the MAC is unknown in both cache and database, when the save throws or when
  /// it changes no rows. It returns true without writing when the secret is already stored. The
  /// cached object is changed before the save, so the cache holds the new value even if the save
  /// fails.
  /// </summary>
  public async Task<bool> UpdatePendingSecret(string macAddress, string secret)
  {
    DeviceRegistrationInfo? registrationInfo = null;
    try
    {
      if (!TryGetRegistration(macAddress, out registrationInfo))
      {
        return false;
      }

      if (registrationInfo.PendingSecret != secret)
      {
        registrationInfo.PendingSecret = secret;

        using (var scope = _scopeFactory.CreateScope())
        {
          var unitOfWork = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();
          var repo = unitOfWork.GetRepository<DeviceRegistration>();
          await repo.UpdateFromAsync(registrationInfo, Mapper, d => d.MacAddress == macAddress);

          var result = await unitOfWork.WithChangedEvent(false).SaveChangesAsync() > 0;
          if (!result)
          {
            _logger.LogWarning("/S={serial} {mac} DB-Operation to update PendingSecret didn't affect any rows",
              registrationInfo.SerialNumber, macAddress);
          }

          return result;
        }
      }

      return true;
    }
    catch (Exception e)
    {
      _logger.LogError(e, "/S={serial} Failed to update device pendingSecret for device " + macAddress,
        registrationInfo?.SerialNumber);
      return false;
    }
  }

  /// <summary>
  /// Checks the cache first. On a miss it maps the database row and caches it under the requested
  /// MAC, not the MAC read from the database. If the key was added by another caller in between,
  /// TryAdd returns false while registrationInfo still holds the mapped value.
  /// </summary>
  private bool TryGetRegistration(string macAddress, out DeviceRegistrationInfo? registrationInfo)
  {
    if (_registrationCache.TryGetValue(macAddress, out registrationInfo))
    {
      return true;
    }

    var dbRegistration = GetFromDb(macAddress);
    if (dbRegistration is not null)
    {
      _logger.LogInformation("/S={serial} {mac}/{macFromDb} DeviceRegistration found as FALLBACK",
        dbRegistration.SerialNumber, macAddress, dbRegistration.MacAddress);
      registrationInfo = Mapper.Map<DeviceRegistrationInfo>(dbRegistration);
      return _registrationCache.TryAdd(macAddress, registrationInfo);
    }

    _logger.LogWarning("{mac} no registrationInfo found", macAddress);
    return false;
  }

  /// <summary>
  /// Follows the same flow as UpdatePendingSecret, but stores the new secret and clears
  /// PendingSecret on the cached object before writing both to the database.
  /// </summary>
  public async Task<bool> UpdateSecret(string macAddress, string secret)
  {
    DeviceRegistrationInfo? registrationInfo = null;
    try
    {
      if (!TryGetRegistration(macAddress, out registrationInfo))
      {
        return false;
      }

      if (registrationInfo.Secret != secret)
      {
        registrationInfo.Secret = secret;
        registrationInfo.PendingSecret = null;

        using (var scope = _scopeFactory.CreateScope())
        {
          var unitOfWork = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();
          var repo = unitOfWork.GetRepository<DeviceRegistration>();
          await repo.UpdateFromAsync(registrationInfo, Mapper, d => d.MacAddress == macAddress);

          var result = await unitOfWork.WithChangedEvent(false).SaveChangesAsync() > 0;
          if (!result)
          {
            _logger.LogWarning("/S={serial} {mac} DB-Operation didn't affect any rows", registrationInfo.SerialNumber,
              macAddress);
          }

          return result;
        }
      }

      return true;
    }
    catch (Exception e)
    {
      _logger.LogError(e, "/S={serial} Failed to update device secret for device " + macAddress,
        registrationInfo?.SerialNumber);
      return false;
    }
  }

  /// <summary>
  /// The boolean result is ignored, so callers get null when neither the cache nor the database has
  /// the MAC.
  /// </summary>
  public DeviceRegistrationInfo? GetRegistrationInfo(string macAddress)
  {
    TryGetRegistration(macAddress, out var registrationInfo);
    return registrationInfo;
  }

  /// <summary>
  /// Reads the cache only, with no database fallback. It returns the tenant of the first entry with
  /// this serial, or null when no entry matches.
  /// </summary>
  public int? GetTenantId(string serial)
  {
    var registration = _registrationCache.Values.FirstOrDefault(v => v.SerialNumber == serial);
    return registration?.TenantId;
  }

  /// <summary>
  /// Parses the upload into groups, each with one serial and its MACs. For every MAC in a group
  /// that has no stored registration, it builds a Permitted entry. The tenant comes from the
  /// upload, else from the serial's existing meta, else the unassigned tenant, and the tags are
  /// copied from that meta. The result is persisted through AddOrUpdateRegistrations. For example,
  /// serial 1001 with MACs [a,b], where a is already registered, adds only b, and a stays as it is.
  /// </summary>
  public async Task ImportExcelAsync(RegistrationFileUploadDto uploadedFile)
  {
    var importedMacs = new List<string>();
    var updatedRegistrations = new List<DeviceRegistrationInfo>();

    using (var stream = uploadedFile.File.OpenReadStream())
    {
      var r = _macListParser.ParseMacList(stream);

      using (var scope = _scopeFactory.CreateScope())
      {
        var repo = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();
        var registrationRepo = repo.GetRepository<DeviceRegistration>();
        var metaDataRepo = repo.GetRepository<DeviceMeta>();

        // All MACs from every group are flattened here so one query finds the already registered
        // ones.
        importedMacs = r.SelectMany(x => x.Macs).ToList();

        // existing registrations for the parsed MACs
        var existingRegistrations = await registrationRepo.FindAllAsync(
            x => importedMacs.Contains(x.MacAddress), false);

        var tags = await repo.GetRepository<Tag>().GetAllAsync();

        var serials = r.Select(x => x.Serial.ToString()).ToList();

        var existingMetaData = metaDataRepo.FindAll(
            x => serials.Contains(x.SerialNumber), false,
            t => t.Include(x => x.DeviceMetaTags)).ToList();

        foreach (var whiteList in r)
        {
          var registrationsInThisWhitelist = existingRegistrations.Where(
              x => whiteList.Macs.Contains(x.MacAddress));
          
          var serialStr = whiteList.Serial.ToString();
          var existingMeta = existingMetaData.FirstOrDefault(x => x.SerialNumber == serialStr);
          // A tenant given with the upload overrides the tenant already stored on the serial's
          // meta.
          var tenantId = uploadedFile.TenantId ?? existingMeta?.TenantId;
          var existingTags = existingMeta?.DeviceMetaTags.Select(x => new TagDto
          {
            Id = x.TagId,
            Name = x.Tag.Name
          }).ToArray();

          // create DeviceRegistration entity if mac not already known
          var newRegistrations = whiteList.Macs
            .Except(registrationsInThisWhitelist.Select(x => x.MacAddress))
            .Select(x =>
            {
              // The Select is deferred and runs when AddRange enumerates it, while whiteList,
              // tenantId and existingTags still belong to the current group.
              return new DeviceRegistrationInfo()
              {
                MacAddress = x,
                SerialNumber = whiteList.Serial.ToString(),
                TenantId = tenantId ?? TenantConst.UNASSIGNED_TENANT_ID,
                AccessPermission = DeviceAccessPermission.Permitted,
                Tags = existingTags
              };
            });
          updatedRegistrations.AddRange(newRegistrations);
        }
      }

      _logger.LogInformation($"Add <{updatedRegistrations.Count}> registrations ...");
      // Every entry built here is Permitted, so this call never raises a notification. Clients are
      // still told to reload because persist is true.
      await AddOrUpdateRegistrations(
        updatedRegistrations, 
        true, // persist 
        false, // permit-sending-notification
        false); // reset-notificationFlag-toForceHubSending)
    }
  }
}
