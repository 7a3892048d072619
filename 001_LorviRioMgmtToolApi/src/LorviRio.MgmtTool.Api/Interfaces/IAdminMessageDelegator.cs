/*
 * Starts admin message handling under a token and sets a message's active flag by id.
 */
using Microsoft.AspNetCore.Http;
using System.Threading;
using System.Threading.Tasks;

namespace LorviRio.MgmtTool.Api.Interfaces;

public interface IAdminMessageDelegator {
    Task Start(CancellationToken cancellationToken);

    void SetMessageState(int id, bool active, HttpContext context);
}
