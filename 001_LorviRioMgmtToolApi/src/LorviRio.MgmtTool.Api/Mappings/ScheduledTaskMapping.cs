/*
 * Registers AutoMapper maps between scheduled-task entities and their DTOs, including the
 * execution report and its items. Going out, the stored JSON execution report is parsed into a
 * DTO, tag join rows are flattened into tag DTOs, and the upload-template payload JSON is read
 * back into a template id. Coming in, the report is serialized back to JSON and the payload is
 * rebuilt from that id. The password is ignored in both directions; the DTO only gets a flag
 * saying whether one is stored.
 */
using LorviRio.MgmtTool.Api.Dto;
using AutoMapper;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Api.Services.TaskScheduler.Payload;

namespace LorviRio.MgmtTool.Api.Mappings;

public class ScheduledTaskMapping(IMapperConfigurationExpression mapper) : MapperBase(mapper)
{
    protected override void CreateMaps(IMapperConfigurationExpression mapper)
    {
        // MemberList.None turns off AutoMapper's check for unmapped members, so these report maps
        // copy only the properties that match by name and leave the rest unset.
        mapper.CreateMap<ScheduledTaskExecutionReportItem, ScheduledTaskExecutionReportItemDto>(MemberList.None);

        mapper.CreateMap<ScheduledTaskExecutionReport, ScheduledTaskExecutionReportDto>(MemberList.None);

        // A join row whose Tag is not loaded still yields a TagDto with its id and an empty name.
        // A null ExecutionReport stays null; otherwise it is deserialized with Newtonsoft.Json.
        // SettingsTemplateName and IsClientPasswordReset are left unset by this map.
        mapper.CreateMap<ScheduledTask, ScheduledTaskDto>()
        .ForMember(dto => dto.Tags, opt => opt.MapFrom(model => model.ScheduledTaskTags
                                                                     .Select(x =>
                                                                            new TagDto
                                                                            {
                                                                                Id = x.TagId,
                                                                                Name = x.Tag == null ? string.Empty : x.Tag.Name
                                                                            })))

        .ForMember(dto => dto.ExecutionReport, opt => opt.MapFrom(model => model.ExecutionReport != null
                                                                    ? Newtonsoft.Json.JsonConvert.DeserializeObject<ScheduledTaskExecutionReportDto>(model.ExecutionReport)
                                                                    : null))
        
        .ForMember(dto => dto.SettingsTemplateId, opt =>MapSettingsTemplatePayload(opt))
        
        .ForMember(dto => dto.SettingsTemplateName, opt => {opt.Ignore();})

        .ForMember(dto => dto.Password, opt => {opt.Ignore();})

        .ForMember(dto => dto.IsClientPasswordReset, opt => {opt.Ignore();})

        // This member is for Setting the IsPasswordSet flag
        .ForMember(dto => dto.IsPasswordSet, opt => {opt.MapFrom(model => !string.IsNullOrEmpty(model.Password));});

        // For an UploadSettingsTemplate action, SettingsTemplateId must have a value because
        // .Value is read. For example, id 7 becomes a JSON payload holding SettingsTemplateId 7,
        // while any other action gets an empty string. ScheduledTaskTags on the destination is not
        // touched by this map.
        mapper.CreateMap<ScheduledTaskDto, ScheduledTask>(MemberList.None)
        .ForMember(x => x.ScheduledTaskTags, opt => opt.Ignore())
        
        .ForMember(x => x.ExecutionReport, opt => opt.MapFrom(model => model.ExecutionReport != null
                                                                    ? Newtonsoft.Json.JsonConvert.SerializeObject(model.ExecutionReport)
                                                                    : null))

        .ForMember(x => x.Payload, opt => opt.MapFrom(model => model.Action == TaskAction.UploadSettingsTemplate
                                                                    ? Newtonsoft.Json.JsonConvert.SerializeObject(new UploadSettingsTemplatePayload
                                                                    {
                                                                        SettingsTemplateId = model.SettingsTemplateId.Value
                                                                    })
                                                                    : string.Empty))

        // This member is for ensuring that mapping is not overridden by properties of same name as is in remainder of Inbuilt Mapping
        .ForMember(x => x.Password, opt => opt.Ignore());
    }

    /// <summary>
    /// Reads the template id back out of the payload written by the reverse map. Non-upload
    /// actions, and null or empty payloads, give null without attempting a parse.
    /// </summary>
    private static void MapSettingsTemplatePayload(IMemberConfigurationExpression<ScheduledTask, ScheduledTaskDto, int?> opt)
    {
        opt.MapFrom(model => model.Action == TaskAction.UploadSettingsTemplate && !string.IsNullOrEmpty(model.Payload)
                                ? Newtonsoft.Json.JsonConvert.DeserializeObject<UploadSettingsTemplatePayload>(model.Payload).SettingsTemplateId
                                : (int?)null);
    }
}
