namespace LorviRio.MgmtTool.Api.Dto
{
    /// <summary>
    /// Body of the filter-selection call, which stores one selection per user and table.
    /// </summary>
    public class TableFilterOptionDto
    {
        /// <summary>
        /// Selected filter, null for none
        /// </summary>
        public int? Id { get; set; }
    }
}
