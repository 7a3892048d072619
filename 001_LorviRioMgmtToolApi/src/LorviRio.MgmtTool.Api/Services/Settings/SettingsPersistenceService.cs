using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AutoMapper;
using LorviRio.MgmtTool.Api.Services;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Models;
using LorviRio.MgmtTool.Api.Models.Meta;
using LorviRio.MgmtTool.Dal;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Dal.Models.Unmapped;
using LorviRio.MgmtTool.Shared.Configuration;
using LorviRio.MgmtTool.Shared.Helpers.Extensions;
using LorviRio.MgmtTool.Shared.Interfaces;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;

namespace LorviRio.MgmtTool.Api.Services.Settings
{
    /// <summary>
    /// Stores settings templates in the database through the unit of work. Archives and setting
    /// packs are first packed into a tar stream by IDeviceSettingsService.
    /// </summary>
    public class SettingsPersistenceService : MtBaseService, ISettingsPersistenceService
    {
        private readonly ICryptoService _cryptoService;
        private readonly SettingsManagementConfig _config;
        private readonly IUnitOfWork _unitOfWork;
        private readonly IDeviceSettingsService _deviceSettingsService;
        private readonly IDeviceService _deviceService;

        private const bool useEncryption = true;

        public SettingsPersistenceService(ILogger<SettingsPersistenceService> logger, ICryptoService cryptoService, IOptions<SettingsManagementConfig> settingsManagementConfig, IUnitOfWork unitOfWork, IDeviceSettingsService deviceSettingsService, IDeviceService deviceService) : base(logger)
        {
            _cryptoService = cryptoService;
            _config = settingsManagementConfig.Value;
            _unitOfWork = unitOfWork;
            _deviceSettingsService = deviceSettingsService;
            _deviceService = deviceService;
        }

        /// <summary>
        /// Saves the provided settings to the database as a new template.
        /// Accepts a <see cref="SettingsArchive"/>
        /// </summary>
        /// <param name="templateName">the template name</param>
        /// <param name="archive">the settings-fileset which should be stored</param>
        /// <returns>true if successful</returns>
        public bool TrySave(string templateName, string fwVersion, int deviceTypeId, SettingsArchive archive)
        {
            SettingsTemplate? settingsTemplate = null;
            try
            {
                MemoryStream? ms = _deviceSettingsService.CreateSettingsTar(archive, false);
                if (ms == null)
                {
                    _logger.LogError("Failed to create settings template file from settings pack");
                    return false;
                }
                
                settingsTemplate = TrySave(templateName, fwVersion, deviceTypeId, ms);
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Cannot save template <{templateName}> to DB");
            }

            // Success requires a saved entity with a non-default Id. The stream overload returns
            // null when saving throws.
            return (settingsTemplate != null && settingsTemplate.Id != default);
        }

        /// <summary>
        /// Saves the provided settings to the database as a new template
        /// </summary>
        /// <param name="templateName">the template name</param>
        /// <param name="settingsPack">the pack with setting-values which should be stored in the templates</param>
        /// <returns>true if successful</returns>
        public bool TrySave(string templateName, string fwVersion, int deviceTypeId, DeviceSettingsPack settingsPack)
        {
            SettingsTemplate? settingsTemplate = null;
            try
            {
                MemoryStream? ms = _deviceSettingsService.CreateSettingsTar(settingsPack);
                if (ms == null)
                {
                    _logger.LogError("Failed to create settings template file from settings pack");
                    return false;
                }
                
                settingsTemplate = TrySave(templateName, fwVersion, deviceTypeId, ms);
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Cannot save template <{templateName}> to DB");
            }

            return (settingsTemplate != null && settingsTemplate.Id != default);
        }

        /// <summary>
        /// Saves the provided settings to the database as a new template, under the given name.
        /// The provided memory-stream is stored as is, no additional checks are performed, just content stored.
        /// </summary>
        /// <param name="templateName">the name under which the template should appear</param>
        /// <param name="ms">the settings-content (as shell-script-style configuration file set)</param>
        /// <returns>the stored template, or null if it could not be saved</returns>
        public SettingsTemplate? TrySave(string templateName, string fwVersion, int deviceTypeId, MemoryStream ms, DateTime? createdAt = null)
        {
            // The stream's full buffer is stored as the template content.
            ms.Position = 0;
            var ret = new SettingsTemplate
            {
                Name = templateName,
                DeviceTypeId = deviceTypeId,
                FWVersion = fwVersion,
                Content = new SettingsTemplateContent
                {
                    Content = ms.ToArray()
                }
            };
                
            // CreatedAt is set only when given; otherwise the entity keeps its own default.
            if (createdAt.HasValue)
            {
                ret.CreatedAt = createdAt.Value;
            }

            try
            {
                var repo = _unitOfWork.GetRepository<SettingsTemplate>();
                repo.Insert(ret);
                _unitOfWork.SaveChanges();
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Cannot save template <{templateName}> to DB");
                // Null signals failure to the bool overloads and other callers.
                ret = null;
            }

            return ret;
        }
        
        /// <summary>
        /// Returns the list of existings settings-templates. The templates themselves are NOT deserialized.
        /// </summary>
        /// <returns>all templates including their device type, or null if they could not be read</returns>
        public IEnumerable<SettingsTemplate>? GetAll()
        {
            IEnumerable<SettingsTemplate>? ret = null;
            SettingsTemplate template = null;
            try
            {
                var repo = _unitOfWork.GetRepository<SettingsTemplate>();
                ret = repo.GetAll(true, src => src.Include(v => v.DeviceType));
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Cannot convert json to settings-object for template <{template?.Name}>.");
            }

            return ret;
        }

        /// <summary>
        /// Returns all stored templates available.
        /// </summary>
        /// <returns>list of all (full) templates matching provided deviceids</returns>
        public IEnumerable<SettingsTemplate>? GetTemplatesForDevices(IEnumerable<string> deviceIds)
        {
            IEnumerable<SettingsTemplate>? ret = new List<SettingsTemplate>();
            SettingsTemplate template = null;
            try
            {
                IEnumerable<Device>? devices = _deviceService.Get(deviceIds, DeviceReadOptions.AllProperties);
                if (!devices.Any())
                {
                    _logger.LogError($"Could no read device <{string.Join(',', deviceIds)}>.");
                    return Array.Empty<SettingsTemplate>();
                }

                var repo = _unitOfWork.GetRepository<SettingsTemplate>();
                // The first device is the reference for the PF1 type and version check.
                var firstDevice = devices.First();

                // Branch order matters: a device set meeting more than one condition takes the
                // first matching branch.
                if (devices.All(x => x.IsCB))
                {
                    ret = repo.FindAll(x =>
                        (int)x.DeviceType.RallaRenVersion == (int)RallaRenVersion.RallaRen3).ToList();
                }
                else if (devices.All(x => x.IsPF4OrPF5))
                {
                    //cross 4/5 platform version remain to be compatible
                    ret = repo.FindAll(x =>
                        (x.DeviceType.Platform == HardwarePlatform.PF5 || x.DeviceType.Platform == HardwarePlatform.PF4)).ToList();
                }
                else if (devices.All(x => x.IsPF1 && x.FWVersion == firstDevice.FWVersion && x.DeviceTypeId == firstDevice.DeviceTypeId))
                {
                    ret = repo.FindAll(x =>
                        x.DeviceTypeId == firstDevice.DeviceTypeId && x.FWVersion == firstDevice.FWVersion)
                        .ToList();
                }
                else
                {
                    _logger.LogWarning($"/S={{serial}} No templates are read because of !CB OR non homogenous deviceTypes <{string.Join(',',devices.Select(x => x.DeviceTypeId))}> or FWVersions <{string.Join(',',devices.Select(x => x.FWVersion))}>", string.Join(",", deviceIds));
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Cannot convert json to settings-object for template <{template?.Name}>, deviceIds {string.Join(',', deviceIds)}.");
            }

            return ret.OrderBy(x => x.Name);
        }

        /// <summary>
        /// Returns a template including its content
        /// </summary>
        /// <param name="templateId">the id of the template provided</param>
        /// <returns>the template, or null if it could not be read</returns>
        public SettingsTemplate? Get(int templateId)
        {
            SettingsTemplate? ret = null;
            try
            {
                var repo = _unitOfWork.GetRepository<SettingsTemplate>();
                // Includes Content so callers can read the stored bytes. Returns null when the
                // read throws.
                ret = repo.GetById(templateId, t => t.Include(x => x.Content));
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Cannot read template <{templateId}>.");
            }
            return ret;
        }
        
        /// <summary>
        /// Returns a settings-template by the provided ID.
        /// </summary>
        /// <param name="templateId">the id of the template</param>
        /// <returns>the contents of a shell-script-style settings-template</returns>
        public DeviceSettingsWrapper GetRawTemplate(int templateId)
        {
            var temp =  Get(templateId);
            // Wraps the stored bytes without parsing them.
            return new DeviceSettingsWrapper(temp, temp.Content.Content);
        }
        
        /// <summary>
        /// Returns a settings-template by the provided ID.
        /// </summary>
        /// <param name="templateId">the id of the template</param>
        /// <returns>the deserialized settings-object</returns>
        public DeviceSettingsPack? GetSettingsPack(int templateId)
        {
            var template = Get(templateId);
            // Parses the stored tar using the template's own device type and FW version.
            return _deviceSettingsService.ParseSettingsArchive(new MemoryStream(template.Content.Content), false, true, template.DeviceTypeId, template.FWVersion);
        }

        public SettingsArchive? GetExtractedSettingsArchive(int templateId)
        {
            var template = Get(templateId);
            return _deviceSettingsService.ExtractDescriptiveSettingsArchive(new MemoryStream(template.Content.Content));
        }

        /// <summary>
        /// Returns the DB-model matching the name provided, ignoring case
        /// </summary>
        /// <param name="templateName">the name to seek for</param>
        /// <returns>the matching template from db, or null</returns>
        public SettingsTemplate GetByName(string templateName)
        {
            try
            {
                var repo = _unitOfWork.GetRepository<SettingsTemplate>();
                // Case-insensitive by lowercasing both sides. Returns null when the query throws.
                return repo.Find(st => st.Name.ToLower().Equals(templateName.ToLower()));
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Failed to validate template <{templateName}>.");
            }
            return null;
        }
    }
}
