using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace LorviRio.MgmtTool.Shared.Helpers;

public static class HardwareUtils
{
	private static readonly string[] MachineIdFiles = ["/etc/machine-id", "/var/lib/dbus/machine-id"];

	/// <summary>
	/// Id of this machine: a hash of the OS machine id (Linux) or of the MAC addresses of the physical interfaces
	/// </summary>
	public static string GetHardwareId()
	{
		var source = MachineIdFiles.Where(File.Exists).Select(f => File.ReadAllText(f).Trim()).FirstOrDefault(s => s.Length > 0);

		if (string.IsNullOrEmpty(source))
		{
			source = string.Join(";", NetworkInterface.GetAllNetworkInterfaces()
				.Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
				.Select(n => n.GetPhysicalAddress().ToString())
				.Where(m => !string.IsNullOrEmpty(m))
				.Order());
		}

		if (string.IsNullOrEmpty(source))
			source = Environment.MachineName;

		return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source)))[..32];
	}
}
