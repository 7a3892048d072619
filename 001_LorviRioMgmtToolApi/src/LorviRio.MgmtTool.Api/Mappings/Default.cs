/*
 * Registers the general entity–DTO maps. Most also map back to the entity through ReverseMap,
 * while users, table settings and event logs map only from entity to DTO.
 */
using AutoMapper;
using LorviRio.MgmtTool.Api.Dto;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Api.Mappings
{
    public class DefaultMappings : MapperBase
    {
        public DefaultMappings(IMapperConfigurationExpression mapper) : base(mapper)
        {
        }
        protected override void CreateMaps(IMapperConfigurationExpression mapper)
        {
            mapper.CreateMap<ApplicationUser, UserDto>(MemberList.None);

            mapper.CreateMap<ApplicationRole, RoleDto>(MemberList.None)
               .ForMember(dto => dto.Tenants, opt => opt.MapFrom(model => model.ApplicationRoleTenants))
               .ReverseMap();
            mapper.CreateMap<ApplicationRoleTenant, TenantAccessDto>(MemberList.None).ReverseMap();

            // This map has no MemberList.None, so configuration validation requires every
            // TenantDto member to be mapped.
            mapper.CreateMap<Tenant, TenantDto>().ReverseMap();
            mapper.CreateMap<Tag, TagDto>(MemberList.None).ReverseMap();

            mapper.CreateMap<TableSetting, TableSettingDto>(MemberList.None);
            mapper.CreateMap<TableFilter, TableFilterDto>(MemberList.None).ReverseMap();

            mapper.CreateMap<EventLog, EventLogDto>(MemberList.None);
            mapper.CreateMap<EventLogDevice, EventLogDeviceDto>(MemberList.None);
        }
    }
}
