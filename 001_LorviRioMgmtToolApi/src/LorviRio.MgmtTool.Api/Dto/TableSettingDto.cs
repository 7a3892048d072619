/*
 * Saved settings of one table, keyed by TableKey, with its filters.
 */
namespace LorviRio.MgmtTool.Api.Dto
{
    public class TableSettingDto
    {
        public int Id { get; set; }

        public string TableKey { get; set; }

        public List<TableFilterDto> TableFilters { get; set; } = new();
    }
}
