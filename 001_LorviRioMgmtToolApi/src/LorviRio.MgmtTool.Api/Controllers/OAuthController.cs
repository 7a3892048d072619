/*
 * Implements an OAuth2 token endpoint that supports only the client-credentials grant. A request
 * is checked for its three required fields, then for the grant type, then matched against the
 * client id and secret pairs from the configured OAuth settings. Only a match reaches the token
 * service, which issues a token with the configured lifetime. Each rejection is logged and
 * answered with a 400 OAuth error body, and unexpected exceptions become a 500 problem response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using LorviRio.MgmtTool.Api.Dto.Public;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Shared.Configuration;

namespace LorviRio.MgmtTool.Api.Controllers
{
    /// <summary>
    /// OAuth-Controller
    /// </summary>
    [Route("api/[controller]")]
    [ApiExplorerSettings(IgnoreApi = true)]

    public class OAuthController : MtBaseController
    {

        private readonly OAuthConfig _oauthConfig;

        private readonly ITokenService _tokenService;

        private const string CLIENT_CREDENTIALS_GRANT_TYPE = "client_credentials";

        public OAuthController(IOptionsSnapshot<OAuthConfig> oauthConfigSnapshot, ITokenService tokenService, ILogger<OAuthController> logger) : base(logger)
        {
            // The snapshot value is read once per controller instance, so each request sees the
            // configuration as it was when the request started.
            _oauthConfig = oauthConfigSnapshot.Value;
            _tokenService = tokenService;
        }


        #region OAuth-Server

        /// <summary>
        /// Getting OAuth2 token
        /// </summary>
        /// <param name="request">OAuth2 token request</param>
        /// <returns>OAuth2 token response</returns>
        [HttpPost("token")]
        [Produces("application/json")]
        [ProducesResponseType(typeof(OauthTokenResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(OAuthErrorResponse), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status500InternalServerError)]
        [ApiExplorerSettings(IgnoreApi = false)]

        public IActionResult HandleOAuthTokenRequest([FromBody] OAuthTokenRequest request)
        {
            try
            {
                // All missing fields are gathered before answering, e.g. a null body yields
                // grant_type,client_id,client_secret in a single message.
                List<string> missingParameters = new List<string>();
                if (string.IsNullOrEmpty(request?.GrantType))
                    missingParameters.Add("grant_type");
                if (string.IsNullOrEmpty(request?.ClientId))
                    missingParameters.Add("client_id");
                if (string.IsNullOrEmpty(request?.ClientSecret))
                    missingParameters.Add("client_secret");

                if (missingParameters.Any())
                {
                    _logger.LogWarning("Oauth token-request received with missing parameters (" + string.Join(",", missingParameters) + ")");
                    return BadRequest(new OAuthErrorResponse("invalid_request", "Request was missing required parameters (" + string.Join(",", missingParameters) + ")"));
                }

                // Compared after lowercasing, so Client_Credentials is accepted as well.
                if (request.GrantType.ToLower() != CLIENT_CREDENTIALS_GRANT_TYPE)
                {
                    _logger.LogWarning("Oauth token-request received with unsupported grant-type (" + request.GrantType + ")");
                    return BadRequest(new OAuthErrorResponse("unsupported_grant_type", "The authorization grant type is not supported by the authorization server"));
                }

                // Both id and secret must match the same configured entry exactly and
                // case-sensitively; the first matching entry wins.
                ClientCredentialClient cred = _oauthConfig.ClientCredentials.Where(c =>
                    c.ClientId == request.ClientId &&
                    c.ClientSecret == request.ClientSecret).FirstOrDefault();

                if (cred == null)
                {
                    _logger.LogWarning("Oauth token-request received with invalid client-credentials");
                    // The same error is returned whether the id is unknown or the secret is wrong.
                    return BadRequest(new OAuthErrorResponse("invalid_client", "Client authentication failed"));
                }
                
                return Ok(_tokenService.GenerateClientCredentialsToken(_oauthConfig.TokenExpirationLifetime));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Oauth token-request failed");
                return InternalServerProblem();
            }
        }


        #endregion
    }
}
