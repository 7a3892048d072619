/*
 * Mail settings for the SMTP and SendGrid providers. Each property carries a label. The server
 * fields are tied to ProviderType Smtp, and the API key to SendGrid. The port is limited to
 * 1–65535, and the sender is validated as an email. Password and API key have the second
 * AppSetting argument set to true. The three computed checks are kept out of the JSON and report
 * whether the chosen provider has enough data to send.
 */
using Newtonsoft.Json;
using LorviRio.MgmtTool.Dal.Shared.Attributes;
using LorviRio.MgmtTool.Dal.Shared.Enums;
using LorviRio.MgmtTool.Shared.Enums;

namespace LorviRio.MgmtTool.Shared.Configuration;

public class MailServerConfig
{
	[AppSetting("Provider")]
	public EmailProviderType ProviderType { get; set; }

	/// <summary>
	/// Tied to ProviderType Smtp through AppSettingVisibility, like the other server fields.
	/// </summary>
	[AppSetting("Server"), AppSettingVisibility("MailServer", nameof(ProviderType), EmailProviderType.Smtp)]
	public string MailServer { get; set; } = "";

	[AppSetting("Port"), AppSettingVisibility("MailServer", nameof(ProviderType), EmailProviderType.Smtp), AppSettingValueRange(1, 65535)]
	public int MailPort { get; set; } = 25;

	[AppSetting("Connection security"), AppSettingVisibility("MailServer", nameof(ProviderType), EmailProviderType.Smtp)]
	public SecureSocketOption ConnectionSecurity { get; set; } = SecureSocketOption.Auto;

	[AppSetting("Use authentication"), AppSettingVisibility("MailServer", nameof(ProviderType), EmailProviderType.Smtp)]
	public bool UseAuthentication { get; set; } = true;

	[AppSetting("Username"), AppSettingVisibility("MailServer", nameof(ProviderType), EmailProviderType.Smtp)]
	public string Username { get; set; } = "";

	[AppSetting("Password", true), AppSettingVisibility("MailServer", nameof(ProviderType), EmailProviderType.Smtp)]
	public string Password { get; set; } = "";

	[AppSetting("API key", true), AppSettingVisibility("MailServer", nameof(ProviderType), EmailProviderType.SendGrid)]
	public string SendGridApiKey { get; set; } = "";

	/// <summary>
	/// SendGrid API host
	/// </summary>
	public string SendGridHost { get; set; } = "https://api.sendgrid.com";

	/// <summary>
	/// SendGrid's status page, asked by the e-mail test of the default provider
	/// </summary>
	public string SendGridStatusURL { get; set; } = "https://status.sendgrid.com/api/v2/status.json";

	/// <summary>
	/// Both the SMTP check and the SendGrid check require the sender.
	/// </summary>
	[AppSetting("Sender", validation: AppSettingValidation.Email)]
	public string Sender { get; set; } = "";

	[JsonIgnore]
	public bool SmtpSettingsValid => !string.IsNullOrEmpty(MailServer) && MailPort is > 0 and <= 65535 && !string.IsNullOrEmpty(Sender);

	[JsonIgnore]
	public bool SendGridSettingsValid => !string.IsNullOrEmpty(SendGridApiKey) && !string.IsNullOrEmpty(Sender);

	// no Microsoft Graph client exists
	[JsonIgnore]
	public bool MicrosoftGraphSettingsValid => false;
}
