// Stand-in for a RallaRen device: what the user actions write to a CB besides the system file: feature-pack and support keys
// (kept as written, an empty key refused); a GET of the feature packs is answered from the state. See DeviceStandIn.cs.
using System.Text;
using LorviRio.MgmtTool.Shared.RallaRen;

namespace LorviRio.StandIns;

public partial class DeviceState
{
	public List<string> FeaturePackKeys { get; } = [];
	public List<string> SupportKeys { get; } = [];
}

public partial class DeviceStandIn
{
	[Feature]
	private void RegisterActions()
	{
		On(Cmd.CB_FeaturePacks, (_, cmd) => cmd.IsSetCommand ? WriteKey(cmd, State.FeaturePackKeys, "feature pack") : FeaturePacksReply(cmd));
		On(Cmd.CB_SupportYear, (_, cmd) => WriteKey(cmd, State.SupportKeys, "support"));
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
