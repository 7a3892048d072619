namespace LorviRio.MgmtTool.Shared.Configuration;

/// <summary>
/// The token lifetime defaults to 3600 seconds, one hour.
/// </summary>
public class OAuthConfig
{
	/// <summary>
	/// Clients allowed to get a token with grant type client_credentials
	/// </summary>
	public List<ClientCredentialClient> ClientCredentials { get; set; } = new();

	/// <summary>
	/// Lifetime of a client-credentials token in seconds
	/// </summary>
	public int TokenExpirationLifetime { get; set; } = 3600;
}
