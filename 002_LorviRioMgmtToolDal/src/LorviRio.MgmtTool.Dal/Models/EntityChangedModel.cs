/*
 * Gathers what one save changed. Devices, metas and registrations are listed by serial number, and
 * tags and tenants as whole entities. Each entry is flagged as a deletion or an update.
 */
namespace LorviRio.MgmtTool.Dal.Models;

/// <summary>
/// Entities changed by one SaveChanges, published through IEntityChangedBroker
/// </summary>
public class EntityChangedModel
{
    public List<SerialUpdate> Devices { get; set; } = new();
    public List<SerialUpdate> Metas { get; set; } = new();
    public List<SerialUpdate> Registrations { get; set; } = new();
    public List<TypeUpdate<Tag>> Tags { get; set; } = new();
    public List<TypeUpdate<Tenant>> Tenants { get; set; } = new();

    /// <summary>
    /// This is false only when all five lists are empty, which means there is nothing to report.
    /// </summary>
    public bool HasChange => Devices.Count > 0 || Metas.Count > 0 || Registrations.Count > 0 || Tags.Count > 0 || Tenants.Count > 0;
}

public record SerialUpdate(string SerialNumber, bool IsDelete);

public record TypeUpdate<T>(T Entity, bool IsDelete);
