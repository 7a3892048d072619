/*
 * Role data exchanged with the API: identity, directory identifier, protection flag, tenant access
 * and granted claims, with both collections starting empty rather than null.
 */
namespace LorviRio.MgmtTool.Api.Dto
{
    public class RoleDto
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public string ADIdentifier { get; set; }

        public bool Protected { get; set; }

        public List<TenantAccessDto> Tenants { get; set; } = new();

        /// <summary>
        /// Claim type -> granted
        /// </summary>
        public Dictionary<string, bool> Claims { get; set; } = new();
    }
}
