using Microsoft.EntityFrameworkCore;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Dal;

/// <summary>
/// Disposable. Whoever resolves the instance owns it and should dispose it.
/// </summary>
public interface IUnitOfWork : IDisposable
{
    /// <summary>
    /// Returns the unit itself so calls chain, e.g. uow.WithChangedEvent(false).SaveChanges().
    /// </summary>
    IUnitOfWork WithChangedEvent(bool isEnabled);

    /// <summary>
    /// Get only the repository for required generic type
    /// </summary>
    /// <typeparam name="TEntity">Generic type</typeparam>
    /// <returns>Repository of generic type</returns>
    IGenericRepository<TEntity> GetRepository<TEntity>() where TEntity : BaseModel<TEntity>, new();

    /// <summary>
    /// Get only the <see cref="DbSet{TEntity}"/> for the required generic type.
    /// Globla query filters are applied.
    /// </summary>
    DbSet<TEntity> GetDbSetRaw<TEntity>() where TEntity : class;

    /// <summary>
    /// Save all changed done on the database
    /// </summary>
    /// <returns>Number of affected data</returns>
    int SaveChanges();

    /// <summary>
    /// Async save all changes on a database
    /// </summary>
    /// <returns></returns>
    Task<int> SaveChangesAsync();
}
