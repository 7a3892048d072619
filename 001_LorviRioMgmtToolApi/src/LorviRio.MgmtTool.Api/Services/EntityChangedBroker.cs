/*
 * Relays entity change notifications: OnChanged raises EntitiesChanged for subscribers and does
 * nothing when there are none.
 */
using LorviRio.MgmtTool.Dal;
using LorviRio.MgmtTool.Dal.Interfaces;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Api.Services;

public class EntityChangedBroker : IEntityChangedBroker
{
    // publisher
    public void OnChanged(EntityChangedModel e) => EntitiesChanged?.Invoke(e);

    // subscriber
    public event EntitiesChangedEvent? EntitiesChanged;
}
