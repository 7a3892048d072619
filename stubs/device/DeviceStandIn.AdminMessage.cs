// Stand-in feature: the CB admin message (Cmd.CB_AdminMessage). A SET carries 'S','T', type, action (1 on, 0 off),
// the content length (4 bytes, big-endian) and the content; a GET answers the state (1 shown, 0 off).
using System.Buffers.Binary;
using System.Text;
using LorviRio.MgmtTool.Shared.RallaRen;

namespace LorviRio.StandIns;

public partial class DeviceState
{
	public string AdminMessage { get; set; }
	public byte AdminMessageType { get; set; }
	public bool AdminMessageActive { get; set; }
}

public partial class DeviceStandIn
{
	[Feature]
	private void AdminMessageFeature()
	{
		if (Options.Type != DeviceFamily.CB)
			return;
		Value(Cmd.CB_AdminMessage, () => [(byte)(State.AdminMessageActive ? 1 : 0)], param =>
		{
			if (param.Length < 8 || param[0] != 'S' || param[1] != 'T')
				throw new ArgumentException("no admin message start flag");
			var length = BinaryPrimitives.ReadInt32BigEndian(param.AsSpan(4, 4));
			State.AdminMessageType = param[2];
			State.AdminMessageActive = param[3] == 1;
			State.AdminMessage = Encoding.UTF8.GetString(param, 8, Math.Min(length, param.Length - 8));
			AddLog($"admin message {(State.AdminMessageActive ? "on" : "off")}: {State.AdminMessage}");
		});
	}
}
