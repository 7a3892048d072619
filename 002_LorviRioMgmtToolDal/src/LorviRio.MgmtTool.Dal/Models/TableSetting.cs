using System.Collections.Generic;

namespace LorviRio.MgmtTool.Dal.Models
{
    public class TableSetting : BaseModel<TableSetting>
    {
        // The key which identifies the table
        public string TableKey { get; set; }
        /// <summary>
        /// Filters saved for the table that TableKey names.
        /// </summary>
        public virtual ICollection<TableFilter> TableFilters { get; set; }
    }
}
