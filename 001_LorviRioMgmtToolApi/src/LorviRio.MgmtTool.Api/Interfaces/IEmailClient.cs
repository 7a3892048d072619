/*
 * Sends one email asynchronously and reports success as a bool.
 */
using System.Threading.Tasks;

namespace LorviRio.MgmtTool.Api.Interfaces
{
    public interface IEmailClient
    {
        Task<bool> SendEmailAsync(string email, string subject, string message);
    }
}
