/*
 * Carries a user's identity, contact details, group memberships and language as a single request
 * body.
 */
namespace LorviRio.MgmtTool.Api.Dto
{
    public class AADAuthRequestDto
    {
        public string OId { get; set; }

        public string Username { get; set; }

        public string Email { get; set; }

        public string[] Groups { get; set; }

        public string Language { get; set; }
    }
}
