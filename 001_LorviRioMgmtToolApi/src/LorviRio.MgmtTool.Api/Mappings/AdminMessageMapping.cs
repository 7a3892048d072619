/*
 * Registers AutoMapper maps between admin messages, their broadcast reports and the matching DTOs.
 * The entity keeps its broadcast report as a JSON string, which is parsed into a DTO on read and
 * serialized back on write.
 */
using AutoMapper;
using Newtonsoft.Json;
using LorviRio.MgmtTool.Api.Dto;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Api.Mappings;

public class AdminMessageMapping : MapperBase
{
    public AdminMessageMapping(IMapperConfigurationExpression mapper) : base(mapper)
    {
    }

    protected override void CreateMaps(IMapperConfigurationExpression mapper)
    {
        // MemberList.None turns off unmapped-member validation, so properties whose names don't
        // match are skipped without an error.
        mapper.CreateMap<AdminMessageBroadcastReportItem, AdminMessageBroadcastReportItemDto>(MemberList.None);
        mapper.CreateMap<AdminMessageBroadcastReport, AdminMessageBroadcastReportDto>(MemberList.None);

        mapper.CreateMap<AdminMessage, AdminMessageDto>(MemberList.None)
            .ForMember(dto => dto.Tags, opt => opt.MapFrom(model => model.AdminMessageTags.Select(x => new TagDto
            {
                Id = x.TagId,
                Name = x.Tag == null ? string.Empty : x.Tag.Name,
            })))
            .ForMember(dto => dto.BroadcastReport, opt => opt.MapFrom(model => model.BroadcastReport == null ? null : JsonConvert.DeserializeObject<AdminMessageBroadcastReportDto>(model.BroadcastReport)));

        mapper.CreateMap<AdminMessageDto, AdminMessage>(MemberList.None)
            .ForMember(x => x.AdminMessageTags, opt => opt.Ignore())
            .ForMember(x => x.BroadcastReport, opt => opt.MapFrom(model => JsonConvert.SerializeObject(model.BroadcastReport)));
    }
}
