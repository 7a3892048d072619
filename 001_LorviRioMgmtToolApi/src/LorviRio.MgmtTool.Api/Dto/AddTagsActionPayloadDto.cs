/*
 * Payload listing the tags to add, with a summary of their names for event logs.
 */
using Newtonsoft.Json;

namespace LorviRio.MgmtTool.Api.Dto
{
    public class AddTagsActionPayloadDto : PayloadBaseDto
    {
        [JsonProperty("addedTags")]
        public List<TagDto> AddedTags { get; set; }

        public override string GetEventLogInfo()
        {
            // Joins the tag names with ", ", so tags "A" and "B" give "A, B" and an empty list
            // gives "".
            return string.Join(", ", AddedTags.Select(t => t.Name)) ?? "";
        }
    }
}
