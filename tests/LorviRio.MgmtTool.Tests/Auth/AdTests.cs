/*
 * Starts a private OpenLDAP server on loopback for each test and checks AD user provisioning end
 * to end against it. InitializeAsync must finish first. It writes slapd.conf into a fresh temp
 * folder, loads the LDIF offline, launches slapd on a free port and waits until the port accepts
 * TCP. The test logs in over the HTTP API and then edits the directory over LDAP while the program
 * is stopped. It restarts the program on the same data path and polls its stores until the sync
 * jobs have applied the directory's state.
 */
using System.Diagnostics;
using System.DirectoryServices.Protocols;
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Dal.Shared.Enums;
using LorviRio.MgmtTool.Tests.Support;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LorviRio.MgmtTool.Tests.Auth;

/// <summary>
/// User provisioning from an AD: OpenLDAP's slapd (Debian package slapd, see .ci/run) on loopback with the AD attributes
/// of Auth/Ad/ad.schema and the directory of Auth/Ad/ad.ldif
/// </summary>
[Collection(ProgramCollection.Name)]
public class AdTests : IAsyncLifetime
{
	private const string StaffDn = "cn=Staff,ou=groups,dc=lorvirio,dc=test";
	/// <summary>
	/// These are the object GUIDs the sync jobs are expected to store, built from bytes 1 to 16 and
	/// 17 to 32 so the two values differ.
	/// </summary>
	private static readonly Guid AliceGuid = new(Enumerable.Range(1, 16).Select(b => (byte)b).ToArray());
	private static readonly Guid StaffGuid = new(Enumerable.Range(17, 16).Select(b => (byte)b).ToArray());

	/// <summary>
	/// One temp folder per test instance holds slapd.conf, the mdb database files and the program's
	/// data, so a single recursive delete removes everything.
	/// </summary>
	private readonly string _folder = Directory.CreateTempSubdirectory("lorvirio-ldap-").FullName;
	private readonly int _port = TestProgram.FreePort();
	private Process _slapd;

	public async Task InitializeAsync()
	{
		var ad = Path.Combine(AppContext.BaseDirectory, "Auth", "Ad");
		var conf = Path.Combine(_folder, "slapd.conf");
		// The raw string's indentation is stripped up to the closing quotes, so each directive
		// reaches slapd at column one. userPassword can only be used for binding, and every other
		// attribute is readable.
		File.WriteAllText(conf, $"""
			include /etc/ldap/schema/core.schema
			include /etc/ldap/schema/cosine.schema
			include {ad}/ad.schema
			modulepath /usr/lib/ldap
			moduleload back_mdb
			access to attrs=userPassword by anonymous auth by * none
			access to * by * read
			database mdb
			suffix "dc=lorvirio,dc=test"
			rootdn "cn=admin,dc=lorvirio,dc=test"
			rootpw secret
			directory {_folder}
			""");
		// slapadd writes the LDIF straight into the database files, and awaiting its exit keeps it
		// from holding them when slapd opens the same directory.
		await Process.Start("/usr/sbin/slapadd", ["-f", conf, "-l", Path.Combine(ad, "ad.ldif")]).WaitForExitAsync();
		// With -d, slapd stays in the foreground, so this Process handle is the server itself and
		// Kill stops it.
		_slapd = Process.Start(new ProcessStartInfo("/usr/sbin/slapd", ["-f", conf, "-h", $"ldap://127.0.0.1:{_port}/", "-d", "0"]) { RedirectStandardError = true });
		// The loop tries up to 50 times at 100 ms, about five seconds. If the port never opens,
		// the loop simply ends and the test fails later at login.
		for (var i = 0; i < 50; i++)
		{
			try { using var client = new TcpClient("127.0.0.1", _port); return; }
			catch (SocketException) { await Task.Delay(100); }
		}
	}

	/// <summary>
	/// slapd is killed before the delete so it no longer holds the database files. _slapd is still
	/// null if InitializeAsync failed before starting it.
	/// </summary>
	public Task DisposeAsync()
	{
		_slapd?.Kill();
		Directory.Delete(_folder, true);
		return Task.CompletedTask;
	}

	/// <summary>
	/// Both program starts use these settings, so the restarted program reaches the same server
	/// with the same admin bind.
	/// </summary>
	private object Settings => new
	{
		UserProvisioning = new
		{
			ProvisioningType = "AD", ADHost = "127.0.0.1", ADPort = _port, ADUseSecureCommunication = false,
			ADUserBaseDN = "ou=users,dc=lorvirio,dc=test", ADGroupBaseDN = "ou=groups,dc=lorvirio,dc=test",
			ADUsername = "cn=admin,dc=lorvirio,dc=test", ADPassword = "secret"
		}
	};

	/// <summary>
	/// This builds one LDAP modification. With no values, as for memberOf below, a Delete removes
	/// the whole attribute.
	/// </summary>
	private static DirectoryAttributeModification Change(string name, DirectoryAttributeOperation operation, params string[] values)
	{
		var change = new DirectoryAttributeModification { Name = name, Operation = operation };
		change.AddRange(values);
		return change;
	}

	[Fact]
	public async Task AdUserLogsInWithItsGroupsRoleAndTheSyncJobsBringTheDirectoryChanges()
	{
		var dataPath = Path.Combine(_folder, "data");
		var program = await TestProgram.StartAsync(Settings, dataPath);
		Assert.Equal((int)UserProvisioningType.AD, (int)JObject.Parse(await program.Client.GetStringAsync("api/applicationinfo"))["userProvisioningType"]);
		using (var scope = program.CreateScope())
		{
			// the role of the AD group, written as an administrator would type it
			var roles = scope.ServiceProvider.GetRequiredService<RoleManager<ApplicationRole>>();
			var role = await roles.FindByNameAsync("Operator");
			// The DN differs in case from StaffDn. The later asserts expect the sync to match it
			// to the group anyway and store the directory's own spelling along with the group's
			// GUID.
			role.ADIdentifier = "CN=staff,OU=groups,DC=lorvirio,DC=test";
			await roles.UpdateAsync(role);
		}

		Assert.Equal(HttpStatusCode.BadRequest, (await program.Client.PostAsJsonAsync("api/auth/login", new { userName = "alice", password = "wrong" })).StatusCode);
		var response = await program.Client.PostAsJsonAsync("api/auth/login", new { userName = "alice", password = "Alice-Passw0rd" });
		Assert.Equal(HttpStatusCode.OK, response.StatusCode);
		var token = new JwtSecurityTokenHandler().ReadJwtToken(JObject.Parse(await response.Content.ReadAsStringAsync())["accessToken"].ToString());
		// The single role claim shows that login read the user's group from the directory and
		// mapped it to the role carrying that identifier.
		Assert.Equal("Operator", token.Claims.Single(c => c.Type == "role").Value);
		// The first program is stopped before the directory edit, and reusing dataPath keeps the
		// role change for the restart.
		await program.DisposeAsync();

		// in the directory alice is disabled, gets a new mail address and leaves the group
		using (var ldap = new LdapConnection(new LdapDirectoryIdentifier("127.0.0.1", _port)) { AuthType = AuthType.Basic })
		{
			ldap.SessionOptions.ProtocolVersion = 3;
			ldap.Bind(new NetworkCredential("cn=admin,dc=lorvirio,dc=test", "secret"));
			ldap.SendRequest(new ModifyRequest("cn=alice,ou=users,dc=lorvirio,dc=test",
				Change("userAccountControl", DirectoryAttributeOperation.Replace, "514"),
				Change("mail", DirectoryAttributeOperation.Replace, "alice.new@lorvirio.test"),
				Change("memberOf", DirectoryAttributeOperation.Delete)));
		}

		// the program runs both sync jobs at start
		await using var restarted = await TestProgram.StartAsync(Settings, dataPath);
		ApplicationRole operatorRole = null;
		ApplicationUser alice = null;
		IList<string> aliceRoles = null;
		// The loop polls up to 100 times at 100 ms until the role has a GUID, the user is disabled
		// and has no roles, because the sync results appear some time after start. The asserts
		// below then show which part is missing.
		for (var i = 0; i < 100 && !(operatorRole?.ADObjectGUID != null && alice?.Disabled == true && aliceRoles?.Count == 0); i++)
		{
			await Task.Delay(100);
			using var scope = restarted.CreateScope();
			var users = scope.ServiceProvider.GetRequiredService<UserManager<ApplicationUser>>();
			operatorRole = await scope.ServiceProvider.GetRequiredService<RoleManager<ApplicationRole>>().FindByNameAsync("Operator");
			alice = await users.FindByNameAsync("alice");
			aliceRoles = await users.GetRolesAsync(alice);
		}
		Assert.Equal(StaffDn, operatorRole.ADIdentifier);
		Assert.Equal(StaffGuid, operatorRole.ADObjectGUID);
		Assert.Equal(AliceGuid, alice.ADObjectGUID);
		Assert.True(alice.Disabled);
		Assert.Equal("alice.new@lorvirio.test", alice.Email);
		Assert.Empty(aliceRoles);
	}
}
