/*
 * Lists how a device was found: by broadcast, by multicast or entered by hand.
 */
using System.Collections.Concurrent;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Models;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Api.Services.Discovery;

public enum DiscoveryMethod
{
    Broadcast,
    Multicast,
    Manually
}
