/*
 * Tenant-owned admin message with its type, content and active flag. The tag links start as an
 * empty set, so tags can be added without a null check. The latest broadcast outcome is kept as a
 * JSON string.
 */
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Interfaces;

namespace LorviRio.MgmtTool.Dal.Models;

public class AdminMessage : BaseModel<AdminMessage>, ITenantEntity
{
    public AdminMessage()
    {
        AdminMessageTags = new HashSet<AdminMessageTag>();
    }

    public int TenantId { get; set; }
    public bool Active { get; set; }
    public AdminMessageType Type { get; set; }
    public string Content { get; set; }

    /// <summary>
    /// Last AdminMessageBroadcastReport as JSON
    /// </summary>
    public string BroadcastReport { get; set; }

    public virtual ICollection<AdminMessageTag> AdminMessageTags { get; set; }
}
