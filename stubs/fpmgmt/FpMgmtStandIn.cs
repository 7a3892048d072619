// Stand-in for the maker's FPMgmt server (setting FeaturePack:ManagementServiceURL), which can't be had here.
// It refuses every licence request (trial, renew, transfer), device replacement and feature-pack key request, as the
// real server does for a machine it does not know. It serves firmware info and files from a folder (--Root):
// GET /api/firmware/info lists the entries of <Root>/firmware-info.json (ApiFirmwareInfo objects, downloadPath relative
// to Root), GET /api/firmware/info/latest gives the newest entry per compatible model, and every other file of Root
// (firmware XML, .wgz, .raucb, update info) is served as it is.
// Run: dotnet run --project stubs/fpmgmt -- --urls http://127.0.0.5:5180 --Root <folder>
using System.Text.Json;

namespace LorviRio.StandIns;

public static class FpMgmtStandIn
{
	public static void Main(string[] args) => Create(args).Run();

	public static WebApplication Create(string[] args)
	{
		var app = WebApplication.CreateBuilder(args).Build();
		var root = Path.GetFullPath(app.Configuration["Root"] ?? Path.Combine(AppContext.BaseDirectory, "wwwroot"));
		Directory.CreateDirectory(root);

		app.MapPost("/api/servicelicense/{request}", () => Results.StatusCode(StatusCodes.Status403Forbidden));
		app.MapPost("/api/devicereplacement", () => Results.StatusCode(StatusCodes.Status403Forbidden));
		app.MapGet("/api/activation/license-info/{serial}/{mac}", () => Results.NotFound());
		app.MapGet("/api/firmware/info", (HttpRequest request) => Results.Json(ReadInfos(root, request)));
		app.MapGet("/api/firmware/info/latest", (HttpRequest request) => Results.Json(ReadInfos(root, request)
			.SelectMany(info => info.Compatibles.Select(model => (model, info)))
			.GroupBy(x => x.model)
			.Select(g => new { Model = g.Key, FirmwareFile = g.Select(x => x.info).OrderByDescending(i => i.Version, StringComparer.OrdinalIgnoreCase).First() })));
		app.UseStaticFiles(new StaticFileOptions
		{
			FileProvider = new Microsoft.Extensions.FileProviders.PhysicalFileProvider(root),
			ServeUnknownFileTypes = true
		});
		return app;
	}

	private static List<FirmwareInfo> ReadInfos(string root, HttpRequest request)
	{
		var index = Path.Combine(root, "firmware-info.json");
		if (!File.Exists(index))
			return [];

		var infos = JsonSerializer.Deserialize<List<FirmwareInfo>>(File.ReadAllText(index), new JsonSerializerOptions(JsonSerializerDefaults.Web));
		foreach (var info in infos.Where(i => !Uri.IsWellFormedUriString(i.DownloadPath, UriKind.Absolute)))
			info.DownloadPath = $"{request.Scheme}://{request.Host}/{info.DownloadPath.TrimStart('/')}";
		return infos;
	}

	private class FirmwareInfo
	{
		public List<string> Compatibles { get; set; } = [];
		public string Version { get; set; }
		public string Build { get; set; }
		public string VerityHash { get; set; }
		public string DownloadPath { get; set; }
	}
}
