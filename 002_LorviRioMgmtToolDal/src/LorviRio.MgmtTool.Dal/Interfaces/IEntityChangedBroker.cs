/*
 * An event whose handlers receive an EntityChangedModel, paired with an OnChanged method that
 * takes the same model.
 */
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Dal.Interfaces;

public delegate void EntitiesChangedEvent(EntityChangedModel e);

public interface IEntityChangedBroker
{
    event EntitiesChangedEvent EntitiesChanged;
    void OnChanged(EntityChangedModel e);
}
