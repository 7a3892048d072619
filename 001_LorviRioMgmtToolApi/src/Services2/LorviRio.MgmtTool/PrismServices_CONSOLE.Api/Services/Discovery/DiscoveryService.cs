using System.Collections.Concurrent;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Models;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Shared.Extensions;

namespace LorviRio.MgmtTool.Api.Services.Discovery;

public enum DiscoveryMethod
{
    Broadcast,
    Multicast,
    Manually
}
