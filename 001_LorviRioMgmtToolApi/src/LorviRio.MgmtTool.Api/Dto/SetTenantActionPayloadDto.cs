/*
 * Tenant assignment action body; the tenant id may be null.
 */
namespace LorviRio.MgmtTool.Api.Dto
{
    public class SetTenantActionPayloadDto : PayloadBaseDto
    {
        public int? TenantId { get; set; }
    }
}
