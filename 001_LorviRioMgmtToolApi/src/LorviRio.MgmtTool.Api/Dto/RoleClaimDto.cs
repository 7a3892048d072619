/*
 * A role claim type, with a flag that tells whether it is selected.
 */
namespace LorviRio.MgmtTool.Api.Dto
{
    public class RoleClaimDto
    {
        public string Type { get; set; }

        public bool Selected { get; set; }
    }
}
