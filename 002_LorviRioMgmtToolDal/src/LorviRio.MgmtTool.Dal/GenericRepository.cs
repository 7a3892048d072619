/*
 * Wraps one EF Core DbSet of the shared context in query, insert, update and delete helpers for
 * entities derived from BaseModel. Every read goes through Query, which picks a tracking or
 * no-tracking source and applies the caller's include chain before filters are added. The write
 * helpers only change tracker state and none of them calls SaveChanges, so changes reach the
 * database only when the context's owner saves. Repositories built on the same context share its
 * change tracker.
 */
using System.Linq.Expressions;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Dal;

public class GenericRepository<TEntity> : IGenericRepository<TEntity> where TEntity : BaseModel<TEntity>, new()
{
    private readonly MgmtToolDbContext _context;
    private readonly DbSet<TEntity> _dbSet;

    public GenericRepository(MgmtToolDbContext context)
    {
        _context = context;
        _dbSet = context.Set<TEntity>();
    }

    private IQueryable<TEntity> Query(bool disableChangeTracking, Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>>? include)
    {
        IQueryable<TEntity> query = disableChangeTracking ? _dbSet.AsNoTracking() : _dbSet;
        return include != null ? include(query) : query;
    }

    public bool Any() => _dbSet.Any();

    public Task<bool> AnyAsync() => _dbSet.AnyAsync();

    public void Delete(long id)
    {
        // Find looks in the tracker before querying the database; the id is narrowed to int, so it
        // must lie within int range.
        var entity = _dbSet.Find((int)id);
        if (entity != null)
        {
            _dbSet.Remove(entity);
        }
    }

    public void Delete(TEntity entity) => _dbSet.Remove(entity);

    public async Task DeleteBulkAsync(Expression<Func<TEntity, bool>>? match = null)
    {
        // Matching rows are first loaded into the tracker and then marked Deleted; a null match
        // loads and marks every row of the table.
        _dbSet.RemoveRange(await (match != null ? _dbSet.Where(match) : _dbSet).ToListAsync());
    }

    public async Task DeleteAsync(long id)
    {
        var entity = await _dbSet.FindAsync((int)id);
        if (entity != null)
        {
            _dbSet.Remove(entity);
        }
    }

    public void DeleteWhere(Expression<Func<TEntity, bool>> match) => _dbSet.RemoveRange(_dbSet.Where(match));

    public Task<int> CountAsync(Expression<Func<TEntity, bool>>? match = null) => match != null ? _dbSet.CountAsync(match) : _dbSet.CountAsync();

    public int Count(Expression<Func<TEntity, bool>>? match = null) => match != null ? _dbSet.Count(match) : _dbSet.Count();

    public TEntity? Find(Expression<Func<TEntity, bool>> match, bool disableChangeTracking = false, Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>>? include = null)
        => Query(disableChangeTracking, include).FirstOrDefault(match);

    public Task<TEntity?> FindAsync(Expression<Func<TEntity, bool>> match, bool disableChangeTracking = false, Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>>? include = null)
        => Query(disableChangeTracking, include).FirstOrDefaultAsync(match);

    public IQueryable<TEntity> Where(Expression<Func<TEntity, bool>> predicate, bool disableChangeTracking = false)
        => Query(disableChangeTracking, null).Where(predicate);

    public ICollection<TEntity> FindAll(Expression<Func<TEntity, bool>> match, bool disableChangeTracking = false, Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>>? include = null)
        => Query(disableChangeTracking, include).Where(match).ToList();

    public async Task<ICollection<TEntity>> FindAllAsync(Expression<Func<TEntity, bool>> match, bool disableChangeTracking = false,
        Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>>? include = null,
        Expression<Func<TEntity, object>>? orderBy = null, int? take = default)
    {
        var query = Query(disableChangeTracking, include).Where(match);
        if (orderBy != null)
        {
            // Ordering is applied before Take: with an ascending orderBy and take 5, the five
            // lowest values come back, while without orderBy, Take keeps rows in whatever order
            // the database returns them.
            query = query.OrderBy(orderBy);
        }
        if (take.HasValue)
        {
            query = query.Take(take.Value);
        }
        return await query.ToListAsync();
    }

    /// <param name="useLocal">Loads the entities into the context and returns its local view (including added, not yet saved ones)</param>
    public ICollection<TEntity> GetAll(bool disableChangeTracking = false, Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>>? include = null, bool useLocal = false)
    {
        if (useLocal)
        {
            // The local view holds only tracked entities, so loading always tracks here and
            // disableChangeTracking is ignored; the result also contains every other tracked
            // entity of this type and leaves out those marked Deleted.
            Query(false, include).Load();
            return _dbSet.Local.ToList();
        }
        return Query(disableChangeTracking, include).ToList();
    }

    public async Task<ICollection<TEntity>> GetAllAsync(bool disableChangeTracking = false, Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>>? include = null, bool useLocal = false)
    {
        if (useLocal)
        {
            await Query(false, include).LoadAsync();
            return _dbSet.Local.ToList();
        }
        return await Query(disableChangeTracking, include).ToListAsync();
    }

    public TEntity? GetById(long id, Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>>? include = null, bool disableChangeTracking = false)
        => Query(disableChangeTracking, include).FirstOrDefault(x => x.Id == id);

    public Task<TEntity?> GetByIdAsync(long id, Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>>? include = null, bool disableChangeTracking = false)
        => Query(disableChangeTracking, include).FirstOrDefaultAsync(x => x.Id == id);

    public void Attach(TEntity t, EntityState state = EntityState.Unchanged)
    {
        // Attach starts tracking the whole reachable graph, but only the root entry is moved to
        // the requested state.
        var entry = _context.Attach(t);
        if (state != EntityState.Unchanged)
        {
            entry.State = state;
        }
    }

    public void ReloadNavigationProperty(TEntity entity, string propertyName) => _context.Entry(entity).Reference(propertyName).Load();

    public void ReloadCollectionProperty(TEntity entity, string propertyName)
    {
        var collection = _context.Entry(entity).Collection(propertyName);
        // Load skips a collection already flagged as loaded, so resetting the flag forces a fresh
        // query.
        collection.IsLoaded = false;
        collection.Load();
    }

    public TEntity Insert(TEntity t) => _dbSet.Add(t).Entity;

    public void AddRange(IEnumerable<TEntity> entities) => _dbSet.AddRange(entities);

    public void AddRange(params TEntity[] entities) => _dbSet.AddRange(entities);

    public TEntity? Update(TEntity updated, long id) => CopyValues(_dbSet.Find((int)id), updated);

    /// <summary>
    /// Copies the values of <paramref name="updated"/> onto the tracked entity <paramref name="existing"/> (if any)
    /// </summary>
    private TEntity? CopyValues(TEntity? existing, TEntity updated)
    {
        // SetValues copies scalar property values only, not navigations; when updated is itself
        // the tracked instance there is nothing to copy.
        if (existing != null && !ReferenceEquals(existing, updated))
        {
            _context.Entry(existing).CurrentValues.SetValues(updated);
        }
        return existing;
    }

    public void UpdateRange(IEnumerable<TEntity> entities) => _dbSet.UpdateRange(entities);

    public TEntity InsertOrUpdate(TEntity entity)
    {
        // Id 0 is always added; a non-zero id with no matching row is added too, keeping that id,
        // so Id 7 with no row 7 becomes an insert with Id 7.
        if (entity.Id == 0)
        {
            return Insert(entity);
        }
        return Update(entity, entity.Id) ?? Insert(entity);
    }

    public async Task<TEntity?> UpdateAsync(TEntity updated, long id, Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>>? include = null)
    {
        // The local view is checked first, so an entity added but not yet saved is also found;
        // include only applies on the database path.
        var existing = _dbSet.Local.FirstOrDefault(x => x.Id == id) ?? await Query(false, include).FirstOrDefaultAsync(x => x.Id == id);
        return CopyValues(existing, updated);
    }

    public async Task<TEntity?> UpdateFromAsync<TDto>(TDto dto, IMapper mapper, Expression<Func<TEntity, bool>> idExpression, Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>>? include = null)
    {
        var existing = await Query(false, include).FirstOrDefaultAsync(idExpression);
        if (existing != null)
        {
            // AutoMapper writes the DTO's members into the tracked entity, so the tracker reports
            // them as modifications on the next save.
            mapper.Map(dto, existing);
        }
        return existing;
    }

    public bool IsAttached(TEntity entity) => _dbSet.Local.Any(e => ReferenceEquals(e, entity));

    public void Reload(TEntity entity)
    {
        var entry = _context.Entry(entity);
        // An Added entity has no row to reload, so it is detached instead, which drops the pending
        // insert.
        if (entry.State == EntityState.Added)
        {
            entry.State = EntityState.Detached;
        }
        else
        {
            entry.Reload();
        }
    }

    public TEntity ShallowCopy(TEntity source) => (TEntity)source.Clone();

    public EntityState GetState(TEntity entity) => _context.Entry(entity).State;

    public void SetState(TEntity entity, EntityState state) => _context.Entry(entity).State = state;

    /// <summary>
    /// The key is read from the tracker entry rather than from the entity, so an entity added with
    /// a generated key yields the value the tracker holds before saving.
    /// </summary>
    public int GetTemporaryId(TEntity entity) => (int)_context.Entry(entity).Property(nameof(BaseModel<TEntity>.Id)).CurrentValue!;

    /// <summary>
    /// An entry matches by its entity's Id or by the key value in the entry, which covers both
    /// saved and newly added entities.
    /// </summary>
    public bool IsTracked(int id) => _context.ChangeTracker.Entries<TEntity>().Any(e => e.Entity.Id == id || (int)e.Property(nameof(BaseModel<TEntity>.Id)).CurrentValue! == id);
}
