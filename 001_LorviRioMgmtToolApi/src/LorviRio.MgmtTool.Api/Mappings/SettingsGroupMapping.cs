/*
 * Registers AutoMapper maps that turn both stored settings groups and device settings group models
 * into the same group DTO type.
 */
using LorviRio.MgmtTool.Api.Dto;
using LorviRio.MgmtTool.Api.Models.Meta;
using AutoMapper;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Api.Mappings;

public class SettingsGroupMapping(IMapperConfigurationExpression mapper) : MapperBase(mapper)
{
    protected override void CreateMaps(IMapperConfigurationExpression mapper)
    {
        // The group name becomes the DTO type and the nested Groups become ChildGroups. Only the
        // group named "All" starts out expanded.
        mapper.CreateMap<SettingsGroup, DeviceSettingsGroupDto>(MemberList.None)
        .ForMember(dto => dto.Type, opt => opt.MapFrom(model => model.Name))
        .ForMember(dto => dto.ChildGroups, opt => opt.MapFrom(model => model.Groups))
        .ForMember(dto => dto.Expanded, opt => opt.MapFrom(model => model.Name == "All"));

        // Translation is taken from the translated type string; other members are matched by name.
        mapper.CreateMap<DeviceSettingsGroup, DeviceSettingsGroupDto>(MemberList.None)
        .ForMember(dto => dto.Translation, opt => opt.MapFrom(model => model.TypeStringValueTranslated));
    }
}
