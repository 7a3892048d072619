using LorviRio.MgmtTool.Dal.Shared;

namespace LorviRio.MgmtTool.Shared.Configuration;

public class JwtIssuerOptions
{
	/// <summary>
	/// Signing key of the tokens, filled with a random value at first start
	/// </summary>
	public string Secret { get; set; } = "";
	public string TenantsClaimName { get; set; } = Claims.Tenants;
}
