/*
 * Runs the program over HTTP for each test, with two users: the admin and bert, whose role is
 * created directly through the Identity managers. Each test class instance starts its own program
 * and data folder in InitializeAsync and stops it in DisposeAsync. Rows that the API cannot create
 * are written straight through the unit of work in a service scope, and then read back through
 * each user's client. The tests compare what each user can read, change or delete.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;
using LorviRio.MgmtTool.Api.Services.EventLogging;
using LorviRio.MgmtTool.Dal;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Shared.Enums;
using LorviRio.MgmtTool.Tests.Support;
using LorviRio.StandIns;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LorviRio.MgmtTool.Tests.Tenancy;

/// <summary>
/// Tenants, tags and table filters over HTTP, as the admin and as "bert", whose only role grants the tenant "Branch"
/// </summary>
[Collection(ProgramCollection.Name)]
public class TenantTagTableTests : IAsyncLifetime
{
	private TestProgram _program;
	private HttpClient _bert;
	private int _branchId;
	private readonly int _wsPort = TestProgram.FreePort(), _wssPort = TestProgram.FreePort();

	public async Task InitializeAsync()
	{
		_program = await TestProgram.StartAsync(new { RallaRenCommunicator = new { CBWebSocketPort = _wsPort, CBWebSocketSecurePort = _wssPort } });
		// The admin must be logged in first, because creating a tenant goes through the admin's
		// client.
		await _program.LoginAsync();
		_branchId = await CreateTenantAsync("Branch");

		using (var scope = _program.CreateScope())
		{
			// The role must exist before AddToRoleAsync, which finds it by name.
			var role = new ApplicationRole("BranchOperator");
			role.ApplicationRoleTenants.Add(new ApplicationRoleTenant { ApplicationRole = role, TenantId = _branchId, AccessLevel = TenantAccessLevel.AccessGranted });
			await scope.ServiceProvider.GetRequiredService<RoleManager<ApplicationRole>>().CreateAsync(role);
			var users = scope.ServiceProvider.GetRequiredService<UserManager<ApplicationUser>>();
			var bert = new ApplicationUser { UserName = "bert" };
			await users.CreateAsync(bert, "Bert-Passw0rd");
			await users.AddToRoleAsync(bert, "BranchOperator");
		}

		// Bert gets a client of his own, so his bearer token does not replace the admin's token on
		// the shared client.
		_bert = new HttpClient { BaseAddress = _program.Client.BaseAddress };
		var login = await _bert.PostAsJsonAsync("api/auth/login", new { userName = "bert", password = "Bert-Passw0rd" });
		_bert.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", JObject.Parse(await login.Content.ReadAsStringAsync())["accessToken"].ToString());
	}

	public async Task DisposeAsync()
	{
		// _bert is still null if InitializeAsync stopped before creating the client.
		_bert?.Dispose();
		await _program.DisposeAsync();
	}

	private async Task<int> CreateTenantAsync(string name)
	{
		var response = await _program.Client.PostAsJsonAsync("api/tenant", new { name });
		// Created is expected, and the new id is read from the response body.
		Assert.Equal(HttpStatusCode.Created, response.StatusCode);
		return (int)JObject.Parse(await response.Content.ReadAsStringAsync())["id"];
	}

	private int AddScheduledTask(int tenantId)
	{
		using var scope = _program.CreateScope();
		var unitOfWork = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();
		// A run date far in the future and a single interval are enough, because only the row's
		// tenant matters to these tests.
		var task = unitOfWork.GetRepository<ScheduledTask>().Insert(new ScheduledTask { TenantId = tenantId, Action = TaskAction.Reboot, Interval = TaskInterval.Once, ExecutionDate = new DateTime(2099, 1, 1) });
		unitOfWork.SaveChanges();
		return task.Id;
	}

	private static async Task<JToken> GetAsync(HttpClient client, string url) => JToken.Parse(await client.GetStringAsync(url));

	/// <summary>
	/// Logs an event of one device in the tenant; returns the entry's id once it is written
	/// </summary>
	private async Task<int> AddEventLogAsync(int tenantId, string serial)
	{
		using (var scope = _program.CreateScope())
			scope.ServiceProvider.GetRequiredService<IEventLogger>().AddDeviceLogs(UserAction.Reboot, EventTrigger.User, [new EventLogDevice { SerialNumber = serial, TenantId = tenantId, State = EventResult.Success }]);
		// The delay runs after each failed try, so the loop waits about 50 × 100 ms = 5 s before
		// giving up.
		for (var i = 0; i < 50; i++, await Task.Delay(100))
		{
			// Searching for the serial with a page size of 1 returns at most the one matching
			// entry.
			var entry = (await _program.Client.PostAsJsonAsync("api/eventlog/page", new { pageSize = 1, filter = new { searchTerm = serial } })).Content;
			if (JArray.Parse(await entry.ReadAsStringAsync()).FirstOrDefault() is { } found)
				return (int)found["id"];
		}
		throw new TimeoutException("no event-log entry for " + serial);
	}

	[Fact]
	public async Task EachUserSeesOnlyTheRowsOfItsTenants()
	{
		// Tenant 1 is one the admin reads by id below; Branch is the one bert's role grants.
		var defaultTask = AddScheduledTask(1);
		var branchTask = AddScheduledTask(_branchId);

		// by id the query filter of the request's own context is the only guard
		Assert.Equal(HttpStatusCode.OK, (await _program.Client.GetAsync($"api/scheduledtask/{defaultTask}")).StatusCode);
		// The admin's token does not reach Branch, so the Branch task is expected to look absent.
		Assert.Equal(HttpStatusCode.NotFound, (await _program.Client.GetAsync($"api/scheduledtask/{branchTask}")).StatusCode);
		Assert.Equal(HttpStatusCode.OK, (await _bert.GetAsync($"api/scheduledtask/{branchTask}")).StatusCode);
		Assert.Equal(HttpStatusCode.NotFound, (await _bert.GetAsync($"api/scheduledtask/{defaultTask}")).StatusCode);

		// Bert's task list holds exactly the Branch task.
		Assert.Equal([branchTask], (await GetAsync(_bert, "api/scheduledtask")).Select(t => (int)t["id"]));
		Assert.Equal(["Branch"], (await GetAsync(_bert, "api/tenant")).Select(t => (string)t["name"]));
		Assert.Contains("Branch", (await GetAsync(_program.Client, "api/tenant")).Select(t => (string)t["name"]));

		// a tenant, and an event-log entry of another tenant, asked for by id
		Assert.Equal(HttpStatusCode.NotFound, (await _bert.GetAsync("api/tenant/1")).StatusCode);
		// A change to a tenant outside bert's reach is expected to fail as NotFound, the same as a
		// read.
		Assert.Equal(HttpStatusCode.NotFound, (await _bert.PutAsJsonAsync("api/tenant/1", new { id = 1, name = "Taken" })).StatusCode);
		// The tuple awaits the two entries one after the other, with one entry in each tenant.
		var (defaultLog, branchLog) = (await AddEventLogAsync(1, "SN-DEFAULT"), await AddEventLogAsync(_branchId, "SN-BRANCH"));
		// An event-log entry of another tenant gives NoContent rather than NotFound.
		Assert.Equal(HttpStatusCode.NoContent, (await _bert.GetAsync($"api/eventlog/{defaultLog}")).StatusCode);
		// The export is asked for both ids but is expected to hold only the Branch entry.
		var export = await (await _bert.PostAsJsonAsync("api/eventlog/export", new { ids = new[] { defaultLog, branchLog } })).Content.ReadAsStringAsync();
		Assert.Contains("SN-BRANCH", export);
		Assert.DoesNotContain("SN-DEFAULT", export);
	}

	[Fact]
	public async Task DeviceMovedIntoATenantOfAnotherUserIsSeenByThatUser()
	{
		await using var cb = await DeviceStandIn.StartAsync(new DeviceStandInOptions { Address = "127.0.0.161", Serial = "1600161", Port = _wsPort, SecurePort = _wssPort, VZPort = 0 });
		Assert.Equal(HttpStatusCode.Created, (await _program.Client.PostAsJsonAsync("api/device", new { address = "127.0.0.161", password = "Password" })).StatusCode);
		// Bert sees no device until it is moved into Branch.
		Assert.Empty(await GetAsync(_bert, "api/device/list"));

		// the admin's token was made before "Branch" existed
		var moved = await _program.Client.PostAsJsonAsync("api/deviceaction/SetTenant", new { deviceIds = new[] { "1600161" }, tenantId = _branchId });
		// SetTenant answers with one result per device id, so exactly one result is expected.
		Assert.True((bool)JArray.Parse(await moved.Content.ReadAsStringAsync()).Single()["success"]);
		Assert.Equal(["1600161"], (await GetAsync(_bert, "api/device/list")).Select(d => (string)d["serialNumber"]));
	}

	[Fact]
	public async Task TenantIsUpdatedAndDeletedOnlyWhenNotInUse()
	{
		var id = await CreateTenantAsync("Lab");
		// A name that differs from an existing one only in case is refused.
		Assert.Equal(HttpStatusCode.BadRequest, (await _program.Client.PostAsJsonAsync("api/tenant", new { name = "lab" })).StatusCode);
		Assert.Equal(HttpStatusCode.OK, (await _program.Client.PutAsJsonAsync($"api/tenant/{id}", new { id, name = "Lab 2" })).StatusCode);
		Assert.Equal("Lab 2", (string)(await GetAsync(_program.Client, $"api/tenant/{id}"))["name"]);

		// in use by a row the admin's tenants don't show, by a role, the user's own tenant
		var task = AddScheduledTask(id);
		// Deleting the tenant is refused while a scheduled task belongs to it.
		Assert.Equal(HttpStatusCode.BadRequest, (await _program.Client.DeleteAsync($"api/tenant/{id}")).StatusCode);
		using (var scope = _program.CreateScope())
		{
			var unitOfWork = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();
			// The task is removed through the raw set, so that tenant id becomes unused and can be
			// deleted at the end of the test.
			unitOfWork.GetDbSetRaw<ScheduledTask>().Remove(unitOfWork.GetDbSetRaw<ScheduledTask>().Find(task));
			unitOfWork.SaveChanges();
		}
		// Branch is still used by the BranchOperator role, so the admin cannot delete it.
		Assert.Equal(HttpStatusCode.BadRequest, (await _program.Client.DeleteAsync($"api/tenant/{_branchId}")).StatusCode);
		// Branch is bert's own tenant, so his delete is refused too.
		Assert.Equal(HttpStatusCode.BadRequest, (await _bert.DeleteAsync($"api/tenant/{_branchId}")).StatusCode);

		Assert.Equal(HttpStatusCode.OK, (await _program.Client.DeleteAsync($"api/tenant/{id}")).StatusCode);
		Assert.DoesNotContain(id, (await GetAsync(_program.Client, "api/tenant")).Select(t => (int)t["id"]));
	}

	[Fact]
	public async Task TagsAreCreatedRenamedAndDeleted()
	{
		// Creating a tag answers OK rather than Created; a second tag with the same name is
		// refused.
		Assert.Equal(HttpStatusCode.OK, (await _program.Client.PostAsJsonAsync("api/tag", new { name = "Floor 1" })).StatusCode);
		Assert.Equal(HttpStatusCode.BadRequest, (await _program.Client.PostAsJsonAsync("api/tag", new { name = "Floor 1" })).StatusCode);
		// The tag's id is looked up in the list, because the create response is not read.
		var id = (int)(await GetAsync(_program.Client, "api/tag/list")).Single(t => (string)t["name"] == "Floor 1")["id"];

		Assert.Equal(HttpStatusCode.OK, (await _program.Client.PutAsJsonAsync($"api/tag/{id}", new { id, name = "Floor 2" })).StatusCode);
		// Bert is expected to see the renamed tag as well.
		Assert.Contains("Floor 2", (await GetAsync(_bert, "api/tag/list")).Select(t => (string)t["name"]));

		Assert.Equal(HttpStatusCode.OK, (await _program.Client.DeleteAsync($"api/tag/{id}")).StatusCode);
		// Deleting the same tag again gives NotFound.
		Assert.Equal(HttpStatusCode.NotFound, (await _program.Client.DeleteAsync($"api/tag/{id}")).StatusCode);
		Assert.DoesNotContain("Floor 2", (await GetAsync(_program.Client, "api/tag/list")).Select(t => (string)t["name"]));
	}

	[Fact]
	public async Task TableFiltersArePerUserUnlessNamed()
	{
		// An empty name makes the filter a personal one; a non-empty name makes it visible to
		// other users.
		async Task<int> Filter(HttpClient client, string name, string json) =>
			(int)JObject.Parse(await (await client.PostAsJsonAsync("api/table/filter/devices", new { name, columnFilterJson = json })).Content.ReadAsStringAsync())["id"];
		// Reads every table's settings and returns the filters of the devices table only.
		async Task<JToken[]> Filters(HttpClient client) => (await GetAsync(client, "api/table/all")).Single(s => (string)s["tableKey"] == "devices")["tableFilters"].ToArray();

		var own = await Filter(_program.Client, "", "{\"name\":\"a\"}");
		await Filter(_bert, "", "{\"name\":\"b\"}");
		// Bert's named filter is the only shared filter.
		var shared = await Filter(_bert, "Online", "{\"state\":\"online\"}");

		// The admin selects bert's shared filter for himself.
		Assert.Equal(HttpStatusCode.OK, (await _program.Client.PostAsJsonAsync("api/table/filter-selection/devices", new { id = shared })).StatusCode);
		var adminFilters = await Filters(_program.Client);
		// The admin sees his own filter and the shared one, but not bert's personal filter. Order
		// sorts the JSON strings, so the result does not depend on the order the server returns
		// them in.
		Assert.Equal(["{\"name\":\"a\"}", "{\"state\":\"online\"}"], adminFilters.Select(f => (string)f["columnFilterJson"]).Order());
		Assert.True((bool)adminFilters.Single(f => (int)f["id"] == shared)["isActive"]);
		Assert.Equal(["{\"name\":\"b\"}", "{\"state\":\"online\"}"], (await Filters(_bert)).Select(f => (string)f["columnFilterJson"]).Order());
		// The selection belongs to the admin, so none of bert's filters is active.
		Assert.DoesNotContain(await Filters(_bert), f => (bool)f["isActive"]);

		// another user's own filter is neither overwritten nor deleted
		Assert.Equal(HttpStatusCode.Forbidden, (await _bert.PostAsJsonAsync("api/table/filter/devices", new { id = own, name = "", columnFilterJson = "x" })).StatusCode);
		Assert.Equal(HttpStatusCode.Forbidden, (await _bert.DeleteAsync($"api/table/filter/{own}")).StatusCode);

		// a selected filter stays
		Assert.Equal(HttpStatusCode.BadRequest, (await _bert.DeleteAsync($"api/table/filter/{shared}")).StatusCode);
		// The admin can delete his own filter, leaving only the shared filter he selected.
		Assert.Equal(HttpStatusCode.OK, (await _program.Client.DeleteAsync($"api/table/filter/{own}")).StatusCode);
		Assert.Single(await Filters(_program.Client));
	}
}
