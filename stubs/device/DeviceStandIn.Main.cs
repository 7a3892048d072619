// Stand-in for a RallaRen device, run as a program: one device per process (see DeviceStandIn.cs); it prints its log.
// Run: dotnet run --project stubs/device -- --Address 127.0.0.2 --Type CB --Serial 1234567 --Model CB1 --Password Password
//   further options (defaults): --Name <Model>-<Serial> --Firmware 1.60a --Build 1 --Mac 00:0B:5D:<from serial> --Port 80
//   --SecurePort 443 --Path /xxx --VZPort 50915 --DiscoveryPort 50913 --BroadcastAddress 127.255.255.255 --RebootSeconds 5
//   --WakeOnLanPort 9 (a CB powered off waits there for its magic packet, see DeviceStandIn.System.cs)
//   --SettingsKey <hex> (the program's settings key, for backups and restores) --Hub <ws url> --Secret <hub secret>
//   --ConnectedVZ:<option> <value> (a CB's VZ behind it, with the options above, e.g. --ConnectedVZ:Type VZ1)
//   (--Type CB, VZ2 or VZ1; a port 0 is not opened)
namespace LorviRio.StandIns;

public partial class DeviceStandIn
{
	public static async Task Main(string[] args)
	{
		var options = new ConfigurationBuilder().AddCommandLine(args).Build().Get<DeviceStandInOptions>() ?? new DeviceStandInOptions();
		var device = new DeviceStandIn(options);
		if (options.ConnectedVZ != null)
			device.ConnectedVZ = new DeviceStandIn(options.ConnectedVZ);
		device.Logged += Console.WriteLine;
		await device.StartAsync();

		var stop = new TaskCompletionSource();
		Console.CancelKeyPress += (_, e) =>
		{
			e.Cancel = true;
			stop.TrySetResult();
		};
		AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.TrySetResult();
		await stop.Task;
		await device.DisposeAsync();
	}
}
