/*
 * Client id and secret pair for a client-credentials login.
 */
namespace LorviRio.MgmtTool.Shared.Configuration;

public class ClientCredentialClient
{
	public string ClientId { get; set; }
	public string ClientSecret { get; set; }
}
