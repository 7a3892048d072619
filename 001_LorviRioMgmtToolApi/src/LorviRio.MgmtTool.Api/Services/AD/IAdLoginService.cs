/*
 * Declares a bool password check for a username and password pair.
 */
namespace LorviRio.MgmtTool.Api.Services.AD;

public interface IAdLoginService
{
    bool TryLogin(string username, string password);
}
