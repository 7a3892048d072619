// Stand-in for a RallaRen device: what the user actions write to a CB besides the system file: feature-pack and support keys
// (kept as written, an empty key refused) and a settings restore (kept, then the device restarts). See DeviceStandIn.cs.
using System.Text;
using LorviRio.MgmtTool.Shared.RallaRen;

namespace LorviRio.StandIns;

public partial class DeviceState
{
	public List<string> FeaturePackKeys { get; } = [];
	public List<string> SupportKeys { get; } = [];
	public byte[] RestoredSettings { get; set; }
}

public partial class DeviceStandIn
{
	[Feature]
	private void RegisterActions()
	{
		// the SETs only (reading the feature packs and the support year is another feature's)
		On(Cmd.CB_FeaturePacks, (_, cmd) => WriteKey(cmd, State.FeaturePackKeys, "feature pack"));
		On(Cmd.CB_SupportYear, (_, cmd) => WriteKey(cmd, State.SupportKeys, "support"));
		// [CBSystemRestoreAction, settings]: the device applies the settings and restarts
		On(Cmd.CB_SystemSettingsRestore, (session, cmd) =>
		{
			if (!cmd.IsSetCommand || cmd.Param == null || cmd.Param.Length < 2)
				return Error(cmd, RallaRenErrors.InvalidParameter);
			State.RestoredSettings = cmd.Param[1..];
			AddLog($"settings restored ({State.RestoredSettings.Length} bytes)");
			session.AfterReply = RebootAsync;
			return Ack(cmd);
		});
	}

	private RallaRenCommand WriteKey(RallaRenCommand cmd, List<string> keys, string kind)
	{
		if (!cmd.IsSetCommand)
			return Error(cmd, RallaRenErrors.InvalidCommand);
		var key = Encoding.ASCII.GetString(cmd.Param ?? []);
		if (string.IsNullOrWhiteSpace(key))
			return Error(cmd, RallaRenErrors.InvalidParameter);
		keys.Add(key);
		AddLog($"{kind} key {key}");
		return Ack(cmd);
	}
}
