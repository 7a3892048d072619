/*
 * Response that carries a new access token together with a refresh token.
 */
namespace LorviRio.MgmtTool.Api.Dto
{
    public class RefreshResultDto
    {
        public string AccessToken { get; set; }

        public string RefreshToken { get; set; }
    }
}
