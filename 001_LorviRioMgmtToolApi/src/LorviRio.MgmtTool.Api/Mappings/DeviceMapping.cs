/*
 * Defines AutoMapper profiles that turn device, device-registration and connection-state entities
 * into DTOs, and copy edited DTOs back onto entities. DTO fields are flattened from the related
 * DeviceType, DeviceMeta, Tenant and tag records, with fallbacks where those links may be missing.
 * Device DTOs also carry a connection id read from the current HTTP request's headers when each
 * mapping runs. The reverse maps ignore navigation properties, and some keys or timestamps, so
 * these are not taken from the incoming DTO.
 */
using AutoMapper;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using LorviRio.MgmtTool.Api.Dto;
using LorviRio.MgmtTool.Api.Dto.Public;
using LorviRio.MgmtTool.Api.Helpers;
using LorviRio.MgmtTool.Api.Services.DeviceHub.Onboarding;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Shared.Const;

namespace LorviRio.MgmtTool.Api.Mappings;
public class DeviceMapping : MapperBase
{

    /// <summary>
    /// Used to open a fresh service scope each time ConnectionId is read, so the header lookup does
    /// not depend on a service resolved when this class was built.
    /// </summary>
    private readonly IServiceScopeFactory _serviceScopeFactory;

    public DeviceMapping(IMapperConfigurationExpression mapper, IServiceScopeFactory serviceScopeFactory) : base(mapper)
    {
        _serviceScopeFactory = serviceScopeFactory;
    }


    /// <summary>
    /// Returns the "connection-id" request header as a string, or null when there is no accessor,
    /// no current HTTP context or no such header. It is read once per mapped DeviceDto, so the
    /// value comes from whichever request is active at mapping time.
    /// </summary>
    private string? ConnectionId
    {
        get
        {
            using var scope = _serviceScopeFactory.CreateScope();
            var accessor = scope.ServiceProvider.GetService<IHttpContextAccessor>();
            if (accessor?.HttpContext?.Request?.Headers?.TryGetValue("connection-id", out var value) ?? false)
                return value.ToString();

            return null;
        }
    }

    /// <summary>
    /// Returns an empty array when DeviceMeta or its tag list is null. Unlike the Device tag map,
    /// links with a null Tag are kept, giving a TagDto with the TagId and a null Name.
    /// </summary>
    private static TagDto[] RegistrationTags(DeviceRegistration registration) =>
        registration.DeviceMeta?.DeviceMetaTags?.Select(x => new TagDto { Id = x.TagId, Name = x.Tag?.Name }).ToArray() ?? [];

    protected override void CreateMaps(IMapperConfigurationExpression mapper)
    {
        mapper.CreateMap<Device, DeviceDto>()
              // Reading DeviceType
              .ForMember(dto => dto.DeviceTypeId, opt => opt.MapFrom(model => model.DeviceType.Id))
              .ForMember(dto => dto.DisplayName, opt => opt.MapFrom(model => model.DeviceType.DisplayName))
              .ForMember(dto => dto.Type, opt => opt.MapFrom(model => model.DeviceType.Type))
              .ForMember(dto => dto.FWType, opt => opt.MapFrom(model => model.DeviceType.FWType))
              .ForMember(dto => dto.FWGroup, opt => opt.MapFrom(model => model.DeviceType.FWGroup))
              .ForMember(dto => dto.RallaRenVersion, opt => opt.MapFrom(model => model.DeviceType.RallaRenVersion))
              .ForMember(dto => dto.Capability, opt => opt.MapFrom(model => DtoHelper.FilterCapability(model.DeviceType.Capability, model.DeviceType)))
              // Reading DeviceMeta
              .ForMember(dto => dto.TenantId, opt => opt.MapFrom(model => model.DeviceMeta.TenantId))
              .ForMember(dto => dto.TenantName, opt => opt.MapFrom(model => model.DeviceMeta.Tenant == null ? "" : model.DeviceMeta.Tenant.Name))
              .ForMember(dto => dto.IsPasswordSet, opt => opt.MapFrom(model => !string.IsNullOrEmpty(model.Password)))
              .ForMember(dto => dto.IsClientPasswordReset, opt => opt.Ignore())
              .ForMember(dto => dto.Password, opt => opt.Ignore())
              // Version model
              .ForMember(dto => dto.FWType, opt => opt.MapFrom(model => model.DeviceType.FWType))
              .ForMember(dto => dto.Compatibility, opt => opt.MapFrom(model => model.Model))
              // Tags
              .ForMember(dto => dto.Tags, opt => opt.MapFrom(model => model.DeviceMeta.DeviceMetaTags == null ? null : model.DeviceMeta.DeviceMetaTags
                                                                               .Where(t => t.Tag != null)
                                                                               .Select(x => new TagDto
                                                                               {
                                                                                   Id = x.Tag!.Id,
                                                                                   Name = x.Tag.Name
                                                                               })))
              // Fields which are determined during runtime
              .ForMember(dto => dto.IsVZConnected, opt => opt.MapFrom(model => model.VZConnected != 0))
              .ForMember(dto => dto.DeviceStateDisplayText, opt => opt.Ignore())
              .ForMember(dto => dto.SortKey, opt => opt.MapFrom(model => $"{model.CreatedAt:o}-{model.DeviceId}"))
              .ForMember(dto => dto.IsMgmtHubDevice, opt => opt.MapFrom(model => model.IsMgmtHubDevice))
              .ForMember(dto => dto.Address, opt => opt.MapFrom(model => model.IpAddress))
              .ForMember(dto => dto.ConnectionId, opt => opt.MapFrom(model => ConnectionId));

        // MemberList.None turns off unmapped-member validation for this reverse map. CurrentStates
        // and DeviceMeta are ignored so the entity's related objects are not replaced with values
        // from the DTO.
        mapper.CreateMap<DeviceDto, Device>(MemberList.None)
              .ForMember(model => model.CurrentStates, opt => opt.Ignore())
              .ForMember(x => x.DeviceMeta, opt => opt.Ignore());


        mapper.CreateMap<Device, DeviceInfo>()
            .ForMember(dto => dto.DeviceName, opt => opt.MapFrom(device => device.Description))
            .ForMember(dto => dto.DeviceType, opt => opt.MapFrom(device => device.DeviceType != null ? (device.DeviceType.DisplayName ?? string.Empty) : string.Empty))
            .ForMember(dto => dto.IsOnline, opt => opt.MapFrom(device => device.CurrentStates != null && device.CurrentStates.ConnectionState == Dal.Enums.ConnectionState.Connected))
            .ForMember(dto => dto.SerialNumber, opt => opt.MapFrom(device => long.Parse(device.SerialNumber)))
            .ForMember(dto => dto.Version, opt => opt.MapFrom(device => device.FWVersion ?? string.Empty))
            .ForMember(dto => dto.BuildNumber, opt => opt.MapFrom(device => device.BuildNumber ?? string.Empty))
            .ForMember(dto => dto.Description, opt => opt.MapFrom(device => device.Content ?? string.Empty))
            .ForMember(dto => dto.Tenant, opt => opt.MapFrom(device => device.DeviceMeta.Tenant != null ? (device.DeviceMeta.Tenant.Name ?? string.Empty) : string.Empty))
            .ForMember(dto => dto.Tags, opt => opt.MapFrom(device => device.DeviceMeta.DeviceMetaTags != null ? (device.DeviceMeta.DeviceMetaTags.Where(t => t.Tag != null).Select(dmt => dmt.Tag!.Name)) : null));

        // Only DeviceId and Payload are set explicitly; Payload takes the connection's
        // CurrentAction.
        mapper.CreateMap<Dal.Models.Unmapped.ConnectionInfo, DeviceStateDto>(MemberList.None)
            .ForMember(dto => dto.DeviceId, opt => opt.MapFrom(states => states.Device.DeviceId))
            .ForMember(dto => dto.Payload, opt => opt.MapFrom(states => states.CurrentAction));

        mapper.CreateMap<DeviceRegistration, DeviceRegistrationDto>()
            .ForMember(dto => dto.TenantId, opt => opt.MapFrom(model => model.DeviceMeta == null ? TenantConst.UNASSIGNED_TENANT_ID : model.DeviceMeta.TenantId))
            .ForMember(dto => dto.TenantName, opt => opt.MapFrom(model => model.DeviceMeta == null || model.DeviceMeta.Tenant == null ? "" : model.DeviceMeta.Tenant.Name))
            .ForMember(dto => dto.OnboardingCompleted, opt => opt.Ignore())
            .ForMember(dto => dto.Tags, opt => opt.MapFrom(model => RegistrationTags(model)));

        // CreatedAt and DeviceMeta are not taken from the DTO, so mapping onto an existing
        // registration keeps its values for these.
        mapper.CreateMap<DeviceRegistrationDto, DeviceRegistration>(MemberList.None)
            .ForMember(model => model.CreatedAt, opt => opt.Ignore())
            .ForMember(model => model.DeviceMeta, opt => opt.Ignore());

        mapper.CreateMap<DeviceRegistration, DeviceRegistrationInfo>()
            .ForMember(info => info.TenantId, opt => opt.MapFrom(model => model.DeviceMeta == null ? TenantConst.UNASSIGNED_TENANT_ID : model.DeviceMeta.TenantId))
            .ForMember(info => info.Tags, opt => opt.MapFrom(model => RegistrationTags(model)));

        // Id is ignored so mapping info onto an existing registration does not change its key.
        mapper.CreateMap<DeviceRegistrationInfo, DeviceRegistration>(MemberList.None)
            .ForMember(model => model.Id, opt => opt.Ignore())
            .ForMember(model => model.DeviceMeta, opt => opt.Ignore());

    }
}
