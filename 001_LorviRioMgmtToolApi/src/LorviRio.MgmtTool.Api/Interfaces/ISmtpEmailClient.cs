/*
 * Extends IEmailClient with no members, giving this client a distinct type.
 */
namespace LorviRio.MgmtTool.Api.Interfaces
{
    public interface ISmtpEmailClient : IEmailClient
    {
    }
}
