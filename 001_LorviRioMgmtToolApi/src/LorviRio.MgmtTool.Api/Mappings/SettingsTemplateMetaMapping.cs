/*
 * Registers AutoMapper maps for settings templates. It builds a two-way map to the meta model that
 * flattens the device type into its id and type name, plus a read map to the DTO and an update map
 * from the DTO back to the entity.
 */
using LorviRio.MgmtTool.Api.Dto;
using LorviRio.MgmtTool.Api.Models;
using LorviRio.MgmtTool.Dal.Models;
using AutoMapper;

namespace LorviRio.MgmtTool.Api.Mappings;

public class SettingsTemplateMetaMapping(IMapperConfigurationExpression mapper) : MapperBase(mapper)
{
    protected override void CreateMaps(IMapperConfigurationExpression mapper)
    {
        // DeviceTypeId and DeviceType are read through the DeviceType navigation rather than
        // matched by name. ReverseMap also builds the meta-to-entity direction.
        mapper.CreateMap<SettingsTemplate, SettingsTemplateMeta>(MemberList.None)
        .ForMember(dto => dto.DeviceTypeId, opt => opt.MapFrom(model => model.DeviceType.Id))
        .ForMember(dto => dto.DeviceType, opt => opt.MapFrom(model => model.DeviceType.Type))
        .ForMember(dto => dto.FWVersion, opt => opt.MapFrom(model => model.FWVersion))
        .ForMember(dto => dto.Name, opt => opt.MapFrom(model => model.Name))
        .ForMember(dto => dto.CreatedAt, opt => opt.MapFrom(model => model.CreatedAt))
        .ReverseMap();

        // Only the device type's name is flattened here. The reverse direction is a separate map
        // so that it can ignore id, device type, firmware version and creation time, while other
        // matching members are still copied.
        mapper.CreateMap<SettingsTemplate, SettingsTemplateDto>(MemberList.None)
        .ForMember(dto => dto.DeviceType, opt => opt.MapFrom(model => model.DeviceType.Type));

        // an update changes the name only
        mapper.CreateMap<SettingsTemplateDto, SettingsTemplate>(MemberList.None)
        .ForMember(model => model.Id, opt => opt.Ignore())
        .ForMember(model => model.DeviceTypeId, opt => opt.Ignore())
        .ForMember(model => model.DeviceType, opt => opt.Ignore())
        .ForMember(model => model.FWVersion, opt => opt.Ignore())
        .ForMember(model => model.CreatedAt, opt => opt.Ignore());
    }
}
