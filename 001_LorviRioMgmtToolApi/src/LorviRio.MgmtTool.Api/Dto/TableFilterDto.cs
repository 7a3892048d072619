namespace LorviRio.MgmtTool.Api.Dto
{
    public class TableFilterDto
    {
        /// <summary>
        /// Null for a filter not yet persisted. PersistTableFilter then matches it by Name.
        /// </summary>
        public int? Id { get; set; }

        public string Name { get; set; }

        public string ColumnFilterJson { get; set; }

        /// <summary>
        /// Selected by the current user
        /// </summary>
        public bool IsActive { get; set; }
    }
}
