/*
 * Registers a two-way AutoMapper map between settings files and their DTOs. MemberList.Destination
 * makes configuration validation require every DTO member to be mapped.
 */
using LorviRio.MgmtTool.Api.Dto;
using AutoMapper;
using LorviRio.MgmtTool.Api.Models;

namespace LorviRio.MgmtTool.Api.Mappings;

public class SettingsFileMapping(IMapperConfigurationExpression mapper) : MapperBase(mapper)
{
    protected override void CreateMaps(IMapperConfigurationExpression mapper)
    {
        mapper.CreateMap<SettingsFile, SettingsFileDto>(MemberList.Destination)
        .ReverseMap();
    }
}
