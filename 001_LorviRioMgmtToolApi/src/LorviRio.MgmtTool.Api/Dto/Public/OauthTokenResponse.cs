/*
 * OAuth token response body serialized with snake_case names; the token type is Bearer unless set
 * otherwise.
 */
using System.Text.Json.Serialization;

namespace LorviRio.MgmtTool.Api.Dto.Public
{
    public class OauthTokenResponse
    {
        [JsonPropertyName("access_token")]
        public string AccessToken { get; set; }

        [JsonPropertyName("token_type")]
        public string TokenType { get; set; } = "Bearer";

        [JsonPropertyName("expires_in")]
        public int ExpiresIn { get; set; }
    }
}
