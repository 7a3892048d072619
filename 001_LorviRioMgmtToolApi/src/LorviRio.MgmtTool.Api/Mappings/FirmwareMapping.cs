/*
 * Adds the firmware maps to the shared configuration while the base constructor runs.
 * MemberList.None turns off checks for unmapped members, and only versions map in both directions.
 */
using AutoMapper;
using LorviRio.MgmtTool.Api.Dto;
using LorviRio.MgmtTool.Api.Models;
using LorviRio.MgmtTool.Dal.Models.Unmapped;

namespace LorviRio.MgmtTool.Api.Mappings;

public class FirmwareMapping(IMapperConfigurationExpression mapper) : MapperBase(mapper)
{
    protected override void CreateMaps(IMapperConfigurationExpression mapper)
    {
        mapper.CreateMap<FWFile, FWFileDto>(MemberList.None);
        mapper.CreateMap<FwVersion, FWVersionDto>(MemberList.None).ReverseMap();
        mapper.CreateMap<UpdateInfo, UpdateInfoDto>(MemberList.None);
    }
}
