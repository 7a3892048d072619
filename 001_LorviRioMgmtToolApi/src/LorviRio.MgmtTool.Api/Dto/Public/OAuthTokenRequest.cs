/*
 * Carries client ID and secret, audience and grant type for an OAuth token request; the
 * JsonPropertyName attributes give System.Text.Json the snake_case field names.
 */
using System.Text.Json.Serialization;

namespace LorviRio.MgmtTool.Api.Dto.Public
{
    public class OAuthTokenRequest
    {
        [JsonPropertyName("client_id")]
        public string ClientId { get; set; }

        [JsonPropertyName("client_secret")]
        public string ClientSecret { get; set; }

        [JsonPropertyName("audience")]
        public string Audience { get; set; }

        [JsonPropertyName("grant_type")]
        public string GrantType { get; set; }
    }
}
