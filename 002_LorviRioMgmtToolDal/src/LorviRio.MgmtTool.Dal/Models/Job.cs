/*
 * Stored job entry pairing a Guid with a display name.
 */
using System;

namespace LorviRio.MgmtTool.Dal.Models
{
    public class Job : BaseModel<Job>
    {
        public Guid Guid { get; set; }
        public string Name { get; set; }
    }
}
