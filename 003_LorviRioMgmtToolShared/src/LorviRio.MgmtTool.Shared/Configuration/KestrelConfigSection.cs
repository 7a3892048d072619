/*
 * Exposes Kestrel endpoint keys built from the Hosting section. The keys are rebuilt on every
 * read, so a changed Hosting section takes effect at once. The reload token is the section's own,
 * so listeners are notified when it changes. Writes throw.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Primitives;

namespace LorviRio.MgmtTool.Shared.Configuration;

/// <summary>
/// Kestrel configuration (endpoints) built from the "Hosting" section; follows its changes
/// </summary>
public class KestrelConfigSection : IConfiguration
{
	private readonly IConfiguration _hosting;

	public KestrelConfigSection(IConfiguration hosting)
	{
		_hosting = hosting;
	}

	private IConfiguration Kestrel
	{
		get
		{
			var config = _hosting.Get<HostingConfig>() ?? new HostingConfig();
			var values = new Dictionary<string, string> { ["Endpoints:Http:Url"] = $"http://{config.BindAddress}:{config.Port}" };
			if (config.UseHttps)
				values["Endpoints:Https:Url"] = $"https://{config.BindAddress}:{config.HttpsPort}";

			return new ConfigurationBuilder().AddInMemoryCollection(values).Build();
		}
	}

	public string this[string key]
	{
		get => Kestrel[key];
		// Read-only view, so setting a key throws NotSupportedException.
		set => throw new NotSupportedException();
	}

	public IEnumerable<IConfigurationSection> GetChildren() => Kestrel.GetChildren();

	public IChangeToken GetReloadToken() => _hosting.GetReloadToken();

	public IConfigurationSection GetSection(string key) => Kestrel.GetSection(key);
}
