
/*
 * Join entity linking a scheduled task to a tag by their two ids, with navigation properties to
 * both.
 */
namespace LorviRio.MgmtTool.Dal.Models
{
    public class ScheduledTaskTag
    {
        public int ScheduledTaskId { get; set; }

        public virtual ScheduledTask ScheduledTask { get; set; }

        public int TagId { get; set; }

        public virtual Tag Tag { get; set; }
    }
}
