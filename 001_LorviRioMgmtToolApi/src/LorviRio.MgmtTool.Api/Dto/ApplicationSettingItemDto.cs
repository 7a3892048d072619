/*
 * Describes one editable application setting: its title, property name, value, value type,
 * validation, and optional unit, range, mask, hint, options and visibility.
 */
using LorviRio.MgmtTool.Api.Enums;
using LorviRio.MgmtTool.Shared.Enums;

namespace LorviRio.MgmtTool.Api.Dto
{
    public class ApplicationSettingItemDto
    {
        public string Title { get; set; }

        public string PropertyName { get; set; }

        /// <summary>
        /// Typed as object so it can hold any kind CastValue returns for ValueType: int, bool,
        /// List&lt;string&gt; or string.
        /// </summary>
        public object Value { get; set; }

        public ApplicationSettingValueType ValueType { get; set; }

        public AppSettingValidation Validation { get; set; }

        public string? ValueUnit { get; set; }

        public int? MinValue { get; set; }

        public int? MaxValue { get; set; }

        public string? ValueMask { get; set; }

        public string? Hint { get; set; }

        public ApplicationSettingItemOptionDto[]? Options { get; set; }

        public ApplicationSettingVisibilityDto? Visibility { get; set; }
    }
}
