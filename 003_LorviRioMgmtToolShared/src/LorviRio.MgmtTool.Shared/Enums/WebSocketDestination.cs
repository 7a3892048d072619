/*
 * Lists WebSocket destination names, numbered 0 to 2 in declaration order.
 */
namespace LorviRio.MgmtTool.Shared.Enums;

public enum WebSocketDestination
{
	CB,
	CB_UI,
	vLinkPro
}
