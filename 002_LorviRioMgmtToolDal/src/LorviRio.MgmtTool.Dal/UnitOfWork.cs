/*
 * Thin wrapper around one context. Repositories are resolved from the service provider, and saves
 * go straight to the context. WithChangedEvent sets the context's changed-event flag and returns
 * the same instance, so it can be chained before a save.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Dal;

public class UnitOfWork : IUnitOfWork
{
    internal readonly MgmtToolDbContext _context;
    private readonly IServiceProvider _serviceProvider;

    public UnitOfWork(MgmtToolDbContext context, IServiceProvider serviceProvider)
    {
        _context = context;
        _serviceProvider = serviceProvider;
    }

    public IUnitOfWork WithChangedEvent(bool isEnabled)
    {
        _context.IsChangedEventEnabled = isEnabled;
        return this;
    }

    public IGenericRepository<TEntity> GetRepository<TEntity>() where TEntity : BaseModel<TEntity>, new()
    {
        // GetRequiredService throws when no repository is registered for TEntity.
        return _serviceProvider.GetRequiredService<IGenericRepository<TEntity>>();
    }

    /// <summary>
    /// This bypasses the repositories and has no BaseModel constraint.
    /// </summary>
    public DbSet<TEntity> GetDbSetRaw<TEntity>() where TEntity : class => _context.Set<TEntity>();

    public int SaveChanges() => _context.SaveChanges();

    public Task<int> SaveChangesAsync() => _context.SaveChangesAsync();

    public void Dispose()
    {
        // the context belongs to the scope that created it and is disposed with it
    }
}
