/*
 * The four hosting environments; MacOS has the implicit value zero.
 */
namespace LorviRio.MgmtTool.Api.Enums
{
    public enum HostingType
    {
        MacOS,
        Linux,
        WindowsService,
        IIS,
    }
}
