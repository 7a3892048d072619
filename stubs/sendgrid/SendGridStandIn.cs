// Stand-in for SendGrid's mail API (setting MailServer:SendGridHost) and its status page (MailServer:SendGridStatusURL),
// which can't be had here. POST /v3/mail/send takes a mail as SendGridClient sends it, with "Authorization: Bearer <key>":
// a key other than --ApiKey is refused (401); else each recipient's mail is written to <Root>/<time>-<recipient>.eml
// (From, To, the personalization's or the mail's Subject, the content) and the send is accepted (202).
// GET /api/v2/status.json answers as SendGrid's status page: indicator "none" while Root can be written, else "major".
// Run: dotnet run --project stubs/sendgrid -- --urls http://127.0.0.9:5190 --ApiKey <key> --Root <folder>
using System.Text;
using System.Text.Json.Nodes;

namespace LorviRio.StandIns;

public static class SendGridStandIn
{
	public static void Main(string[] args) => Create(args).Run();

	public static WebApplication Create(string[] args)
	{
		var app = WebApplication.CreateBuilder(args).Build();
		var root = Path.GetFullPath(app.Configuration["Root"] ?? Path.Combine(AppContext.BaseDirectory, "mails"));
		var apiKey = app.Configuration["ApiKey"];
		Directory.CreateDirectory(root);

		app.MapPost("/v3/mail/send", async (HttpRequest request) =>
		{
			if (string.IsNullOrEmpty(apiKey) || request.Headers.Authorization != "Bearer " + apiKey)
				return Results.Json(new { errors = new[] { new { message = "The provided authorization grant is invalid, expired, or revoked" } } }, statusCode: StatusCodes.Status401Unauthorized);

			var mail = await JsonNode.ParseAsync(request.Body);
			var from = mail["from"];
			var body = new StringBuilder();
			foreach (var content in mail["content"]?.AsArray() ?? [])
				body.Append($"Content-Type: {content["type"]}\n\n{content["value"]}\n");
			foreach (var (to, subject) in mail["personalizations"].AsArray().SelectMany(p => p["to"].AsArray().Select(to => (to, p["subject"] ?? mail["subject"]))))
			{
				var file = Path.Combine(root, $"{DateTime.UtcNow:yyyyMMddHHmmssfff}-{to["email"]}.eml");
				File.WriteAllText(file, $"From: {from["name"]} <{from["email"]}>\nTo: {to["email"]}\nSubject: {subject}\n{body}");
				app.Logger.LogInformation("mail to {to} written to {file}", to["email"], file);
			}
			return Results.Accepted();
		});
		app.MapGet("/api/v2/status.json", () =>
		{
			var writable = Directory.Exists(root) && !new DirectoryInfo(root).Attributes.HasFlag(FileAttributes.ReadOnly);
			return Results.Json(new { status = writable ? new { indicator = "none", description = "All Systems Operational" } : new { indicator = "major", description = "Mail folder not writable" } });
		});
		return app;
	}
}
