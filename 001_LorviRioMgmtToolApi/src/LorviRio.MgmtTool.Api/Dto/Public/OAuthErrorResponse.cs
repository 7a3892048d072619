/*
 * OAuth-style error body whose two read-only values are set once in the constructor and serialized
 * as "error" and "error_description".
 */
using System.Text.Json.Serialization;

namespace LorviRio.MgmtTool.Api.Dto.Public
{
    public class OAuthErrorResponse
    {
        public OAuthErrorResponse(string error, string errorDescription)
        {
            Error = error;
            ErrorDescription = errorDescription;
        }

        [JsonPropertyName("error")]
        public string Error { get; }

        [JsonPropertyName("error_description")]
        public string ErrorDescription { get; }
    }
}
