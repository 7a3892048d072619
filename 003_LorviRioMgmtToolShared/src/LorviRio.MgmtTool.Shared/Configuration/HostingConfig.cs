/*
 * Holds the web server's hosting settings, with labels, value ranges and restart flags given by
 * AppSetting attributes. Two JSON-ignored properties are derived from the stored values: the port
 * in use and a full hosting URL.
 */
using Newtonsoft.Json;
using LorviRio.MgmtTool.Dal.Shared.Attributes;
using LorviRio.MgmtTool.Shared.Enums;

namespace LorviRio.MgmtTool.Shared.Configuration;

public class HostingConfig
{
	[AppSetting("Application name")]
	public string AppName { get; set; } = "vSolution Link Pro";

	[AppSetting("Hosting domain"), AppSettingValueHint("URL the devices and emails use to reach this server, e.g. https://server.domain:443")]
	public string HostingDomain { get; set; } = "";

	/// <summary>
	/// Address the web server listens on ("*": every interface)
	/// </summary>
	public string BindAddress { get; set; } = "*";

	[AppSetting("HTTP port", visibility: AppSettingVisibility.ServiceHosted), AppSettingValueRange(1, 65535)]
	public int Port { get; set; } = 80;

	[AppSetting("HTTPS port", visibility: AppSettingVisibility.ServiceHosted, changeRequiresRestart: true), AppSettingValueRange(1, 65535)]
	public int HttpsPort { get; set; } = 443;

	[AppSetting("Use HTTPS", visibility: AppSettingVisibility.ServiceHosted, changeRequiresRestart: true)]
	public bool UseHttps { get; set; }

	[AppSetting("Two-factor authentication")]
	public bool Enable2FA { get; set; }

	public bool EnableSwagger { get; set; }

	/// <summary>
	/// Largest request body in bytes (firmware uploads); null: no limit
	/// </summary>
	public long? MaxRequestBodySize { get; set; } = int.MaxValue;

	/// <summary>
	/// Derived from UseHttps and never serialized: with UseHttps set the port is HttpsPort (default
	/// 443), otherwise Port (default 80).
	/// </summary>
	[JsonIgnore]
	public int CurrentPort => UseHttps ? HttpsPort : Port;

	[JsonIgnore]
	public string HostingUrl => string.IsNullOrEmpty(HostingDomain) || HostingDomain.Contains("://")
		? HostingDomain
		: $"{(UseHttps ? "https" : "http")}://{HostingDomain}";
}
