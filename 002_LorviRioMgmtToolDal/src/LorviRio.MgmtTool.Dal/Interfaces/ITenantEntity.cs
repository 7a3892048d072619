/*
 * Implementing types must expose an int TenantId that can be read and set.
 */
namespace LorviRio.MgmtTool.Dal.Interfaces;

public interface ITenantEntity
{
    public int TenantId { get; set; }
}
