/*
 * Proxy host, port and credentials; the host is empty and the port 0 by default.
 */
namespace LorviRio.MgmtTool.Shared.Configuration;

public class ProxyConfig
{
	public string Host { get; set; } = "";
	public int Port { get; set; }
	public string Username { get; set; } = "";
	public string Password { get; set; } = "";
}
