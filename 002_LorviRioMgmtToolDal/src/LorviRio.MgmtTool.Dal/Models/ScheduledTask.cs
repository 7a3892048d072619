/*
 * Stored, tenant-scoped scheduled task: an action run on a fixed interval or a cron expression,
 * with an optional payload and a many-to-many set of tags held through ScheduledTaskTag rows.
 * UpdateTags changes that tag set in place to match a desired list, so links that already exist
 * are left untouched rather than recreated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Interfaces;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace LorviRio.MgmtTool.Dal.Models
{
    public class ScheduledTask : BaseModel<ScheduledTask>, ITenantEntity
    {
        public ScheduledTask()
        {
            // The tag set starts empty rather than null, so UpdateTags can enumerate it on a
            // freshly created task.
            ScheduledTaskTags = new HashSet<ScheduledTaskTag>();
        }

        public int TenantId { get; set; }
        public TaskAction Action { get; set; }
        public TaskInterval Interval { get; set; }
        public string CronInterval { get; set; }
        public DateTime? ExecutionDate { get; set; }
        public string ExecutionReport { get; set; }
        public virtual ICollection<ScheduledTaskTag> ScheduledTaskTags { get; set; }
        public bool ForceExecution { get; set; }
        [MaxLength(1024)]
        public string Payload { get; set; }
        public string Password { get; set; }
        /// <summary>
        /// Not stored in the database. Tasks with the Onboarding interval report 100 and every
        /// other interval reports 0.
        /// </summary>
        [NotMapped]
        public int IncrementalReportCount
        {
            get
            {
                if (Interval == TaskInterval.Onboarding)
                {
                    return 100;
                }
                
                return 0;
            }
        }

        /// <summary>
        /// Desired entries are first collapsed by (ScheduledTaskId, TagId) into new
        /// ScheduledTaskTag objects. Each existing link is then matched by TagId alone: an
        /// unmatched link is marked for removal, and a matched one is kept and its counterpart
        /// dropped from the add list. Whatever is left is added. Example: existing tags {1,2} and
        /// desired {2,3,3} give tagsToAdd {2,3}; tag 1 is removed, tag 2 is kept as it was, and tag
        /// 3 is added.
        /// </summary>
        public void UpdateTags(IEnumerable<ScheduledTaskTag> desiredTags)
        {
            List<ScheduledTaskTag> tagsToAdd = desiredTags
                .GroupBy(x => new { x.ScheduledTaskId, x.TagId })
                .Select(x => new ScheduledTaskTag {
                    ScheduledTaskId = x.FirstOrDefault().ScheduledTaskId,
                    TagId = x.FirstOrDefault().TagId
                })
                .ToList();

            List<ScheduledTaskTag> keysToRemove = new();

            foreach (ScheduledTaskTag existingTag in ScheduledTaskTags)
            {
                ScheduledTaskTag added = tagsToAdd
                    .FirstOrDefault(x => x.TagId == existingTag.TagId);

                if (added == null)
                {
                    keysToRemove.Add(existingTag);
                }
                else
                {
                    tagsToAdd.Remove(added);
                }
            }

            // Removals are collected during the loop and applied afterwards because the collection
            // cannot be changed while it is being enumerated.
            keysToRemove.ForEach(x => ScheduledTaskTags.Remove(x));

            tagsToAdd.ForEach(x => ScheduledTaskTags.Add(x));
        }
    }
}
