/*
 * Named tag whose Name also serves as its logical key. Through join entities it links to device
 * meta entries, scheduled tasks and admin messages; all three collections are excluded from JSON
 * output.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Diagnostics;
using LorviRio.MgmtTool.Dal.Interfaces;

namespace LorviRio.MgmtTool.Dal.Models
{
    [DebuggerDisplay("{Name, nq}, {Id, nq}")]
    public class Tag : BaseModel<Tag>, ILogicKey
    {
        /// <summary>
        /// Only two of the three join collections start empty. AdminMessageTags stays null until it
        /// is assigned or loaded.
        /// </summary>
        public Tag()
        {
            DeviceMetaTags = new HashSet<DeviceMetaTag>();
            ScheduledTaskTags = new HashSet<ScheduledTaskTag>();
        }

        public string Name { get; set; }

        [JsonIgnore]
        public virtual ICollection<DeviceMetaTag> DeviceMetaTags { get; set; }

        [JsonIgnore]
        public virtual ICollection<ScheduledTaskTag> ScheduledTaskTags { get; set; }

        [JsonIgnore]
        public virtual ICollection<AdminMessageTag> AdminMessageTags { get; set; }

        public string Key => Name;
    }
}
