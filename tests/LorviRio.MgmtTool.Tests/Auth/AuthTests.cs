/*
 * Each test gets a freshly started TestProgram with one OAuth client-credentials pair configured,
 * then drives the auth endpoints over HTTP and inspects the tokens that come back. PostAsync posts
 * JSON and adds a bearer header when it is given a token. It returns the status, plus the body
 * parsed only when the body looks like a JSON object. The tests cover password login and its
 * claims, auto-login and single-use refresh tokens, and a client-credentials token whose reach is
 * limited to the public device API.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using LorviRio.MgmtTool.Tests.Support;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LorviRio.MgmtTool.Tests.Auth;

/// <summary>
/// Sign-in of the seeded admin, token refresh and the OAuth client-credentials token, over HTTP
/// </summary>
[Collection(ProgramCollection.Name)]
public class AuthTests : IAsyncLifetime
{
	/// <summary>
	/// Set in InitializeAsync. xUnit builds a new class instance for each test, so every test
	/// starts its own program.
	/// </summary>
	private TestProgram _program;

	/// <summary>
	/// The anonymous object goes to StartAsync as configuration; "client" and "secret" are the pair
	/// the client-credentials test later asks a token for.
	/// </summary>
	public async Task InitializeAsync() => _program = await TestProgram.StartAsync(new
	{
		OAuth = new { ClientCredentials = new[] { new { ClientId = "client", ClientSecret = "secret" } } }
	});

	public async Task DisposeAsync() => await _program.DisposeAsync();

	private async Task<(HttpStatusCode, JObject)> PostAsync(string url, object body, string token = null)
	{
		var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = JsonContent.Create(body) };
		if (token != null)
			request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
		var response = await _program.Client.SendAsync(request);
		var text = await response.Content.ReadAsStringAsync();
		// Only a body starting with '{' is parsed, so an empty or plain-text reply yields null
		// instead of a parse exception; callers that index the result need a JSON reply.
		return (response.StatusCode, text.StartsWith('{') ? JObject.Parse(text) : null);
	}

	[Fact]
	public async Task LoginGivesTokenWithTheUsersClaimsAndRefusesWrongPassword()
	{
		var (status, result) = await PostAsync("api/auth/login", new { userName = "admin", password = "admin" });
		Assert.Equal(HttpStatusCode.OK, status);
		// Reads the access token without validating its signature and maps its claims by type;
		// ToDictionary throws if a claim type occurs twice.
		var claims = new JwtSecurityTokenHandler().ReadJwtToken(result["accessToken"].ToString()).Claims.ToDictionary(c => c.Type, c => c.Value);
		Assert.Equal("admin", claims["name"]);
		Assert.Equal("true", claims["systemAdministration"]);
		Assert.Equal("true", claims["organizationAdministration"]);
		Assert.Equal("false", claims["strongPassword"]); // "admin" breaks the password rules
		// The tenants claim is a JSON array; its ids are sorted before the compare, so their order
		// in the token does not matter.
		Assert.Equal([-1, 1], JArray.Parse(claims["tenants"]).Select(t => (int)t["TenantId"]).Order()); // the unassigned and the default tenant

		// A wrong password and an unknown user name both answer 400, not 401.
		Assert.Equal(HttpStatusCode.BadRequest, (await PostAsync("api/auth/login", new { userName = "admin", password = "wrong" })).Item1);
		Assert.Equal(HttpStatusCode.BadRequest, (await PostAsync("api/auth/login", new { userName = "nobody", password = "admin" })).Item1);
	}

	[Fact]
	public async Task AutoLoginAndRefreshTokenGiveNewTokensOnce()
	{
		// Plain GET without credentials; only a non-empty access token is required.
		var auto = JObject.Parse(await _program.Client.GetStringAsync("api/auth/auto-login"));
		Assert.False(string.IsNullOrEmpty(auto["accessToken"]?.ToString()));

		var (_, login) = await PostAsync("api/auth/login", new { userName = "admin", password = "admin" });
		// The refresh request carries both the login's access token and its refresh token.
		var (status, refreshed) = await PostAsync("api/auth/refresh-token", new { accessToken = login["accessToken"].ToString(), refreshToken = login["refreshToken"].ToString() });
		Assert.Equal(HttpStatusCode.OK, status);
		Assert.NotEqual(login["refreshToken"].ToString(), refreshed["refreshToken"].ToString());

		// a refresh token is used once
		Assert.Equal(HttpStatusCode.Unauthorized, (await PostAsync("api/auth/refresh-token", new { accessToken = login["accessToken"].ToString(), refreshToken = login["refreshToken"].ToString() })).Item1);
		// A malformed access token paired with the newest, unused refresh token is refused with
		// 400, unlike the reused refresh token's 401.
		Assert.Equal(HttpStatusCode.BadRequest, (await PostAsync("api/auth/refresh-token", new { accessToken = "x.y.z", refreshToken = refreshed["refreshToken"].ToString() })).Item1);
	}

	[Fact]
	public async Task ClientCredentialsTokenOpensThePublicApiOnly()
	{
		// The OAuth snake_case field names are sent here as a JSON body.
		var (status, token) = await PostAsync("api/oauth/token", new { grant_type = "client_credentials", client_id = "client", client_secret = "secret" });
		Assert.Equal(HttpStatusCode.OK, status);
		var accessToken = token["access_token"].ToString();

		var request = new HttpRequestMessage(HttpMethod.Get, "api/device/infos/12345");
		request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
		// 404 shows the token got past authorization on the public device endpoint; the same call
		// without a token gets 401.
		Assert.Equal(HttpStatusCode.NotFound, (await _program.Client.SendAsync(request)).StatusCode); // accepted, no such device
		Assert.Equal(HttpStatusCode.Unauthorized, (await _program.Client.GetAsync("api/device/infos/12345")).StatusCode);

		request = new HttpRequestMessage(HttpMethod.Get, "api/tag/list");
		request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
		// 403 rather than 401: the token is accepted but not allowed on this endpoint outside the
		// public API.
		Assert.Equal(HttpStatusCode.Forbidden, (await _program.Client.SendAsync(request)).StatusCode);

		var (wrong, error) = await PostAsync("api/oauth/token", new { grant_type = "client_credentials", client_id = "client", client_secret = "wrong" });
		Assert.Equal(HttpStatusCode.BadRequest, wrong);
		// The failure body carries the OAuth error code invalid_client.
		Assert.Equal("invalid_client", error["error"].ToString());
	}
}
