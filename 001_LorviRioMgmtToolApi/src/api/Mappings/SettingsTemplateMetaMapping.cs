using LorviRio.MgmtTool.Api.Models;
using LorviRio.MgmtTool.Dal.Models;
using AutoMapper;

namespace LorviRio.MgmtTool.Api.Mappings;

public class SettingsTemplateMetaMapping(IMapperConfigurationExpression mapper) : MapperBase(mapper)
{
    protected override void CreateMaps(IMapperConfigurationExpression mapper)
    {
        mapper.CreateMap<SettingsTemplate, SettingsTemplateMeta>(MemberList.None)
        .ForMember(dto => dto.DeviceTypeId, opt => opt.MapFrom(model => model.DeviceType.Id))
        .ForMember(dto => dto.DeviceType, opt => opt.MapFrom(model => model.DeviceType.Type))
        .ForMember(dto => dto.FWVersion, opt => opt.MapFrom(model => model.FWVersion))
        .ForMember(dto => dto.Name, opt => opt.MapFrom(model => model.Name))
        .ForMember(dto => dto.CreatedAt, opt => opt.MapFrom(model => model.CreatedAt))
        .ReverseMap();
    }
}
