/*
 * Exercises the device-registration API over HTTP against one started, logged-in program that the
 * whole class shares. The CRUD test creates registrations through CreateAsync and reads them back
 * by id or through ListAsync. It then changes permission and tenant by PUTting the fetched JSON
 * back, and removes the registrations singly and in bulk. The upload test builds a minimal
 * one-sheet xlsx in memory with Xlsx, posts it with a tenant id through UploadAsync, and checks
 * which serials were registered with which MAC.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using LorviRio.MgmtTool.Tests.Support;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LorviRio.MgmtTool.Tests.Devices;

/// <summary>
/// Registrations of devices that call in to the management hub (api/deviceregistration) and the upload of an Excel MAC list, over HTTP
/// </summary>
[Collection(ProgramCollection.Name)]
public class DeviceRegistrationTests : IClassFixture<DeviceRegistrationTests.Program>
{
	/// <summary>
	/// Client of the shared program; its requests run with the login the fixture performed.
	/// </summary>
	private readonly HttpClient _client;

	public DeviceRegistrationTests(Program program) => _client = program.Started.Client;

	/// <summary>
	/// Class fixture that starts one program and logs in once, so every test in the class uses the
	/// same server and data and must pick serials no other test uses.
	/// </summary>
	public class Program : IAsyncLifetime
	{
		public TestProgram Started { get; private set; }

		public async Task InitializeAsync()
		{
			Started = await TestProgram.StartAsync();
			await Started.LoginAsync();
		}

		public async Task DisposeAsync() => await Started.DisposeAsync();
	}

	/// <summary>
	/// Parses the full registration list as a JSON array; tests filter it by serial number.
	/// </summary>
	private async Task<JArray> ListAsync() => JArray.Parse(await _client.GetStringAsync("api/deviceregistration"));

	/// <summary>
	/// Posts a registration for tenant 1 with permission 1 and no tags. Unless the status is 201
	/// Created it fails the test with the response body as message, and otherwise returns the new
	/// id read from that body.
	/// </summary>
	private async Task<int> CreateAsync(string serialNumber, string macAddress)
	{
		var response = await _client.PostAsJsonAsync("api/deviceregistration", new { serialNumber, macAddress, tenantId = 1, accessPermission = 1, tags = Array.Empty<object>() });
		Assert.True(response.StatusCode == HttpStatusCode.Created, await response.Content.ReadAsStringAsync());
		return (int)JObject.Parse(await response.Content.ReadAsStringAsync())["id"];
	}

	[Fact]
	public async Task CreatesListsGetsUpdatesAndDeletesRegistrations()
	{
		var id = await CreateAsync("1700061", "00:0B:5D:00:00:61");
		// The same MAC in lower case under another serial is refused, so the duplicate check
		// ignores letter case.
		Assert.Equal(HttpStatusCode.BadRequest, (await _client.PostAsJsonAsync("api/deviceregistration", new { serialNumber = "1700062", macAddress = "00:0b:5d:00:00:61", tenantId = 1 })).StatusCode);
		Assert.Contains("1700061", (await ListAsync()).Select(r => (string)r["serialNumber"]));

		var registration = JObject.Parse(await _client.GetStringAsync($"api/deviceregistration/{id}"));
		Assert.Equal(("00:0B:5D:00:00:61", 1, 1), ((string)registration["macAddress"], (int)registration["tenantId"], (int)registration["accessPermission"]));
		registration["accessPermission"] = 2; // Denied
		// A tenant id of -1 is accepted on update and read back unchanged.
		registration["tenantId"] = -1;
		var updated = await _client.PutAsync($"api/deviceregistration/{id}", new StringContent(registration.ToString(), Encoding.UTF8, "application/json"));
		Assert.True(updated.IsSuccessStatusCode, await updated.Content.ReadAsStringAsync());
		registration = JObject.Parse(await _client.GetStringAsync($"api/deviceregistration/{id}"));
		Assert.Equal((2, -1), ((int)registration["accessPermission"], (int)registration["tenantId"]));

		// Two more registrations are created first so the bulk delete below has ids to remove.
		var others = new[] { await CreateAsync("1700062", "00:0B:5D:00:00:62"), await CreateAsync("1700063", "00:0B:5D:00:00:63") };
		Assert.Equal(HttpStatusCode.OK, (await _client.DeleteAsync($"api/deviceregistration/{id}")).StatusCode);
		Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync($"api/deviceregistration/{id}")).StatusCode);
		// Bulk delete takes the ids as repeated id query parameters.
		Assert.Equal(HttpStatusCode.OK, (await _client.DeleteAsync($"api/deviceregistration/bulk?id={others[0]}&id={others[1]}")).StatusCode);
		// None of the three serials may remain in the list after the single and bulk deletes.
		Assert.Empty((await ListAsync()).Select(r => (string)r["serialNumber"]).Intersect(["1700061", "1700062", "1700063"]));
	}

	[Fact]
	public async Task UploadOfAnExcelMacListRegistersTheFirstValidMacOfEachSerial()
	{
		// After the header row come three rows: 1700071 has two MACs, 1700072 a dash-separated MAC
		// and 1700073 no valid MAC. The serials are numeric cells and are read back as strings.
		var xlsx = Xlsx(["Serial", "MAC"], [1700071, "00:0B:5D:00:00:71", "00:0B:5D:00:00:7F"], [1700072, "00-0B-5D-00-00-72"], [1700073, "no mac"]);
		var response = await UploadAsync(xlsx, "1");
		Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());

		var registrations = (await ListAsync()).Where(r => ((string)r["serialNumber"]).StartsWith("170007")).ToDictionary(r => (string)r["serialNumber"]);
		// Only rows with a valid MAC are registered, so 1700073 is missing and 1700071 keeps only
		// its first MAC.
		Assert.Equal(["1700071", "1700072"], registrations.Keys.Order());
		Assert.Equal("00:0B:5D:00:00:71", (string)registrations["1700071"]["macAddress"]);
		// The dash-separated MAC from the sheet is stored in colon form.
		Assert.Equal("00:0B:5D:00:00:72", (string)registrations["1700072"]["macAddress"]);
		Assert.Equal(1, (int)registrations["1700072"]["tenantId"]);

		// An empty file and a tenant id of 999 are each refused with 400.
		Assert.Equal(HttpStatusCode.BadRequest, (await UploadAsync([], "1")).StatusCode);
		Assert.Equal(HttpStatusCode.BadRequest, (await UploadAsync(xlsx, "999")).StatusCode);
	}

	/// <summary>
	/// Posts the workbook under the form field File with file name macs.xlsx, and the tenant id as
	/// the text field TenantId.
	/// </summary>
	private Task<HttpResponseMessage> UploadAsync(byte[] file, string tenantId) =>
		_client.PostAsync("api/deviceregistration/upload", new MultipartFormDataContent
		{
			{ new ByteArrayContent(file), "File", "macs.xlsx" },
			{ new StringContent(tenantId), "TenantId" }
		});

	/// <summary>
	/// A workbook of one sheet: numbers as numbers, text inline
	/// </summary>
	private static byte[] Xlsx(params object[][] rows)
	{
		const string ns = "http://schemas.openxmlformats.org/";
		// Rows are numbered from 1 in the r attribute. String values become inline-string cells,
		// so no shared-strings part is needed, and any other value is written as a plain value
		// cell; for example, 1700071 becomes <v>1700071</v>.
		var cells = rows.Select((row, r) => $"<row r=\"{r + 1}\">" + string.Concat(row.Select(v => v is string s
			? $"<c t=\"inlineStr\"><is><t>{s}</t></is></c>" : $"<c><v>{v}</v></c>")) + "</row>");
		// The smallest package a reader can open: the content types, the root relationship to the
		// workbook, and the workbook's relationship to its single sheet.
		var parts = new Dictionary<string, string>
		{
			["[Content_Types].xml"] = $"<Types xmlns=\"{ns}package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/>"
				+ "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/><Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/></Types>",
			["_rels/.rels"] = $"<Relationships xmlns=\"{ns}package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"{ns}officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>",
			["xl/workbook.xml"] = $"<workbook xmlns=\"{ns}spreadsheetml/2006/main\" xmlns:r=\"{ns}officeDocument/2006/relationships\"><sheets><sheet name=\"Sheet1\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>",
			["xl/_rels/workbook.xml.rels"] = $"<Relationships xmlns=\"{ns}package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"{ns}officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>",
			["xl/worksheets/sheet1.xml"] = $"<worksheet xmlns=\"{ns}spreadsheetml/2006/main\"><sheetData>{string.Concat(cells)}</sheetData></worksheet>",
		};
		using var stream = new MemoryStream();
		// The archive is disposed at the end of this block, before ToArray, so its central
		// directory is written into the stream; disposing each StreamWriter flushes and closes its
		// entry.
		using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
			foreach (var (name, xml) in parts)
				using (var writer = new StreamWriter(zip.CreateEntry(name).Open()))
					writer.Write(xml);
		return stream.ToArray();
	}
}
