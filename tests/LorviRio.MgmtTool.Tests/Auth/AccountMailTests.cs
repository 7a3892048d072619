/*
 * Runs account flows against a TestProgram with two-factor login turned on, whose mail goes to a
 * loopback SMTP sink. Each flow makes a request that sends a mail, reads the link token or login
 * code from the HTML of that one mail, and posts it back, checking both a wrong and the right
 * value. Users are prepared directly through UserManager in a scope of the program's services. The
 * SendGrid test stops the SMTP-configured program and starts another one that uses the SendGrid
 * provider against a local SendGridStandIn.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;
using MimeKit;
using netDumbster.smtp;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Tests.Support;
using LorviRio.StandIns;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LorviRio.MgmtTool.Tests.Auth;

/// <summary>
/// Account confirmation, two-factor login and password reset with Hosting.Enable2FA, the mails caught by an SMTP sink on loopback;
/// the test mail through the SendGrid stand-in
/// </summary>
[Collection(ProgramCollection.Name)]
public class AccountMailTests : IAsyncLifetime
{
	/// <summary>
	/// xUnit builds a new class instance for every test, so each test gets its own sink and program
	/// from InitializeAsync.
	/// </summary>
	private SimpleSmtpServer _smtp;
	private TestProgram _program;

	public async Task InitializeAsync()
	{
		_smtp = Configuration.Configure().WithAddress(IPAddress.Loopback).WithRandomPort().Build();
		_program = await TestProgram.StartAsync(new
		{
			Hosting = new { Enable2FA = true },
			MailServer = new { MailPort = _smtp.Configuration.Port, UseAuthentication = false }
		});
	}

	public async Task DisposeAsync()
	{
		// The program is stopped before the sink it sends to.
		await _program.DisposeAsync();
		_smtp.Dispose();
	}

	/// <summary>
	/// Creates the user with the given password only if it does not exist. An existing user, such
	/// as admin, keeps its password; in every case the email is set and saved.
	/// </summary>
	private async Task<ApplicationUser> SetUserAsync(string userName, string email, string password)
	{
		using var scope = _program.CreateScope();
		var users = scope.ServiceProvider.GetRequiredService<UserManager<ApplicationUser>>();
		var user = await users.FindByNameAsync(userName);
		if (user == null)
			await users.CreateAsync(user = new ApplicationUser { UserName = userName, Email = email }, password);
		user.Email = email;
		await users.UpdateAsync(user);
		return user;
	}

	private async Task<(HttpStatusCode, JToken)> PostAsync(string url, object body)
	{
		var response = await _program.Client.PostAsJsonAsync(url, body);
		var text = await response.Content.ReadAsStringAsync();
		// An empty body gives null, so callers that index Item2 rely on the endpoint returning a
		// body.
		return (response.StatusCode, text.Length > 0 ? JToken.Parse(text) : null);
	}

	/// <summary>
	/// The html body of the mail to the address with the subject
	/// </summary>
	private string Mail(string email, string subject) => _smtp.ReceivedEmail
		.Select(m => MimeMessage.Load(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(m.Data))))
		.Where(m => m.To.Mailboxes.Any(a => a.Address == email) && m.Subject.EndsWith(subject))
		.Select(m => WebUtility.HtmlDecode(m.HtmlBody)).Single();

	/// <summary>
	/// Takes the value after the first "token=" up to a quote or an ampersand, which is the query
	/// value of a link in the HTML, and unescapes it. When there is no match the result is an empty
	/// string.
	/// </summary>
	private static string TokenOf(string mail) => Uri.UnescapeDataString(Regex.Match(mail, "token=([^\"&]+)").Groups[1].Value);

	[Fact]
	public async Task ConfirmedAccountLogsInWithTheMailedCode()
	{
		const string email = "admin@lorvirio.test";
		// Gives admin an address for the mails; the null password is not used because admin
		// already exists.
		await SetUserAsync("admin", email, null);

		var (status, result) = await PostAsync("api/auth/login", new { userName = "admin", password = "admin" });
		Assert.Equal(HttpStatusCode.OK, status);
		// An unconfirmed account gets 200 with accountConfirmationRequired instead of a token.
		Assert.True((bool)result["accountConfirmationRequired"]);

		// These endpoints answer with a bare boolean, read here through Item2.
		Assert.True((bool)(await PostAsync("api/auth/resend-confirmation", new { email, redirectOrigin = "http://127.0.0.1" })).Item2);
		var confirmation = Mail(email, "Account confirmation");
		// A wrong token gives false rather than an error status.
		Assert.False((bool)(await PostAsync("api/auth/account-confirmation", new { email, token = "wrong" })).Item2);
		Assert.True((bool)(await PostAsync("api/auth/account-confirmation", new { email, token = TokenOf(confirmation) })).Item2);

		(status, result) = await PostAsync("api/auth/login", new { userName = "admin", password = "admin" });
		// After confirmation the same login asks for the second factor and returns no access token
		// yet.
		Assert.True((bool)result["twoFactorAuthRequired"]);
		Assert.Null(result["accessToken"]?.Value<string>());
		// The login code is the first bold word in the "Login code" mail.
		var code = Regex.Match(Mail(email, "Login code"), "<b>(\\w+)</b>").Groups[1].Value;

		// A wrong code gets 400; the mailed code then yields an access token.
		Assert.Equal(HttpStatusCode.BadRequest, (await PostAsync("api/auth/login-2fa", new { email, token = "000000" })).Item1);
		(status, result) = await PostAsync("api/auth/login-2fa", new { email, token = code });
		Assert.Equal(HttpStatusCode.OK, status);
		Assert.False(string.IsNullOrEmpty(result["accessToken"]?.ToString()));
	}

	[Fact]
	public async Task PasswordIsResetWithTheMailedToken()
	{
		const string email = "anna@lorvirio.test";
		await SetUserAsync("anna", email, "Old-Passw0rd");

		// An unknown user name gets 404.
		Assert.Equal(HttpStatusCode.NotFound, (await PostAsync("api/auth/request-password-reset", new { userName = "nobody" })).Item1);
		Assert.Equal(HttpStatusCode.OK, (await PostAsync("api/auth/request-password-reset", new { userName = "anna", redirectOrigin = "http://127.0.0.1" })).Item1);
		var token = TokenOf(Mail(email, "Password reset"));

		// A wrong token gets 400 and leaves the password unchanged; the mailed token then sets the
		// new one.
		Assert.Equal(HttpStatusCode.BadRequest, (await PostAsync("api/auth/reset-password", new { userName = "anna", token = "wrong", password = "New-Passw0rd" })).Item1);
		Assert.Equal(HttpStatusCode.OK, (await PostAsync("api/auth/reset-password", new { userName = "anna", token, password = "New-Passw0rd" })).Item1);

		// After the reset the old password is refused with 400.
		Assert.Equal(HttpStatusCode.BadRequest, (await PostAsync("api/auth/login", new { userName = "anna", password = "Old-Passw0rd" })).Item1);
		Assert.Equal(HttpStatusCode.OK, (await PostAsync("api/auth/login", new { userName = "anna", password = "New-Passw0rd" })).Item1);
	}

	[Fact]
	public async Task TestMailGoesThroughSendGrid()
	{
		// The SendGridStandIn gets this folder as its root, and the mail it received is read from
		// the single file in it.
		var root = Directory.CreateTempSubdirectory("lorvirio-sendgrid-").FullName;
		var url = "http://127.0.0.1:" + TestProgram.FreePort();
		// The API key must match SendGridApiKey in the program's settings below.
		await using var sendGrid = SendGridStandIn.Create(["--urls", url, "--ApiKey", "SG.test-key", "--Root", root]);
		await sendGrid.StartAsync();
		// the program as started with the SendGrid provider
		await _program.DisposeAsync();
		_program = await TestProgram.StartAsync(new { MailServer = new { ProviderType = "SendGrid", SendGridHost = url, SendGridApiKey = "SG.test-key" } });
		await _program.LoginAsync();
		// The test mail is sent to the admin's address, so the admin gets one in the new program.
		await SetUserAsync("admin", "admin@lorvirio.test", null);

		var (status, result) = await PostAsync("api/applicationsettings/trigger", new { action = 0 });
		Assert.True(status == HttpStatusCode.OK && (bool)result["success"], result.ToString());
		var mail = File.ReadAllText(Directory.GetFiles(root).Single());
		// The stored mail has its header lines separated by "\n".
		Assert.Contains("To: admin@lorvirio.test\nSubject: vSolution Link Pro - Test", mail);
		Assert.Contains("This email was sent to your account for testing purposes.", mail);
		Directory.Delete(root, true);
	}
}
