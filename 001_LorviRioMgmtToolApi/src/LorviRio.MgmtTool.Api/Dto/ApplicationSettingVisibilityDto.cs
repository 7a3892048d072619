/*
 * Identifies a referenced setting by section and property name, plus an optional value.
 */
namespace LorviRio.MgmtTool.Api.Dto
{
    public class ApplicationSettingVisibilityDto
    {
        public string ReferenceSectionName { get; set; }

        public string ReferencePropertyName { get; set; }

        public string? ReferencePropertyValue { get; set; }    
    }
}
