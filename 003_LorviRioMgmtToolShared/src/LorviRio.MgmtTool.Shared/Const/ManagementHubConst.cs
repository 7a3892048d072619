/*
 * Shared static strings for the hosted web UI folder, the build-number prefix and the websocket
 * path.
 */
namespace LorviRio.MgmtTool.Shared.Const;
public class ManagementHubConst
{
    public static string WEB_UI_FOLDER = "hosted-web-ui";
    public static string WEB_UI_BUILDNR_PREFIX = "";
    public static string WEBSOCKET_PATH = "/mgmt";
}
