/*
 * Registers a one-way map from ActionInfo to ReportProgressDto. Because no MemberList argument is
 * given, validation checks that every destination member is mapped.
 */
using AutoMapper;
using LorviRio.MgmtTool.Api.Dto;
using LorviRio.MgmtTool.Dal.Models.Unmapped;

namespace LorviRio.MgmtTool.Api.Mappings;

public class DeviceActionMapping: MapperBase
{
    public DeviceActionMapping(IMapperConfigurationExpression mapper) : base(mapper)
    {
    }

    protected override void CreateMaps(IMapperConfigurationExpression mapper)
    {
        mapper.CreateMap<ActionInfo, ReportProgressDto>();
    }
}
