using System.Linq.Expressions;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Query;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Dal;

/// <summary>
/// The new() constraint lets implementations create instances; ids are long for lookup, delete and
/// update, while temporary ids (GetTemporaryId, IsTracked) are int.
/// </summary>
public interface IGenericRepository<TEntity> where TEntity : class, new()
{
    /// <summary>
    /// Checks if any data is available
    /// </summary>
    /// <returns></returns>
    bool Any();

    /// <summary>
    /// Checks if any data is available
    /// </summary>
    /// <returns></returns>
    Task<bool> AnyAsync();
    /// <summary>
    /// Both Delete overloads return nothing, so a caller cannot tell from the result whether a
    /// matching row existed.
    /// </summary>
    void Delete(long id);
    void Delete(TEntity entity);
    /// <summary>
    /// The predicate is an expression tree rather than a delegate, so it can be handed to a query
    /// provider; match is optional here.
    /// </summary>
    Task DeleteBulkAsync(Expression<Func<TEntity, bool>>? match = null);
    Task DeleteAsync(long id);
    /// <summary>
    /// Unlike DeleteBulkAsync, the predicate is required here.
    /// </summary>
    void DeleteWhere(Expression<Func<TEntity, bool>> match);
    /// <summary>
    /// Count and CountAsync both take an optional predicate.
    /// </summary>
    Task<int> CountAsync(Expression<Func<TEntity, bool>>? match = null);
    int Count(Expression<Func<TEntity, bool>>? match = null);

    /// <summary>
    /// Default call to initiate query operations
    /// </summary>
    /// <param name="match"></param>
    /// <param name="disableChangeTracking">Disables change tracking. Can be uased for queries that should only perform a 
    /// read operation</param>
    /// <returns>First result only, otherwise null if no match for query is found</returns>
    TEntity? Find(Expression<Func<TEntity, bool>> match, bool disableChangeTracking = false, Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>>? include = null);
    /// <summary>
    /// Async form of Find with the same parameters; by Find's contract it yields the first match or
    /// null.
    /// </summary>
    Task<TEntity?> FindAsync(Expression<Func<TEntity, bool>> match, bool disableChangeTracking = false, Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>>? include = null);

    /// <summary>
    /// Chainable statement, allows query chaining
    /// </summary>
    /// <param name="predicate"></param>
    /// <param name="disableChangeTracking">Disables change tracking. Can be uased for queries that should only perform a 
    /// read operation</param>
    /// <returns>IQueryable, should be checked is there is any data, otherwise will threw exception</returns>
    IQueryable<TEntity> Where(Expression<Func<TEntity, bool>> predicate, bool disableChangeTracking = false);

    /// <summary>
    /// Default call to initiate query operations
    /// </summary>
    /// <param name="match"></param>
    /// <param name="disableChangeTracking">Disables change tracking. Can be uased for queries that shodl only perform a 
    /// read operation</param>
    /// <returns>All results for given query, otherwise empty ICollection</returns>
    ICollection<TEntity> FindAll(Expression<Func<TEntity, bool>> match, bool disableChangeTracking = false, Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>>? include = null);

    /// <summary>
    /// Generic call to return given Object with match query
    /// </summary>
    /// <param name="match"></param>
    /// <param name="disableChangeTracking">Disables change tracking. Can be uased for queries that should only perform a 
    /// read operation</param>
    /// <returns>Query result</returns>
    Task<ICollection<TEntity>> FindAllAsync(Expression<Func<TEntity, bool>> match, bool disableChangeTracking = false,
                                              Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>>? include = null,
                                              Expression<Func<TEntity, object>>? orderBy = null, int? take = default);

    /// <summary>
    /// Returns all results
    /// </summary>
    /// <param name="useLocal">Return cached values from memory</param>
    /// <param name="disableChangeTracking">Temporarily disables the knowledge of data context for tracking change in queried data</param>
    /// <param name="include">Add related data to query result</param>
    /// <returns></returns>
    ICollection<TEntity> GetAll(bool disableChangeTracking = false, Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>>? include = null, bool useLocal = false);

    /// <summary>
    /// Async return All results
    /// </summary>
    /// <param name="useLocal">Return cached values from memory</param>
    /// <param name="disableChangeTracking">Temporarily disables the knowledge of data context for tracking change in queried data</param>
    /// <param name="include">Add related data to query result</param>
    /// <returns></returns>
    Task<ICollection<TEntity>> GetAllAsync(bool disableChangeTracking = false, Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>>? include = null, bool useLocal = false);

    /// <summary>
    /// Primary key search, very fast
    /// </summary>
    /// <param name="disableChangeTracking">Disables change tracking. Can be uased for queries that should only perform a 
    /// read operation</param>
    /// <returns>Query result</returns>
    TEntity? GetById(long id, Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>>? include = null, bool disableChangeTracking = false);

    /// <summary>
    /// Async Primary generic statement
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    Task<TEntity?> GetByIdAsync(long id, Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>>? include = null, bool disableChangeTracking = false);

    /// <summary>
    /// Change tracking method
    /// </summary>
    /// <param name="t"></param>
    /// <param name="state"></param>
    void Attach(TEntity t, EntityState state = EntityState.Unchanged);

    /// <summary>
    /// Reload RelatedEntities from Database
    /// </summary>
    /// <param name="entity"></param>
    /// <param name="propertyName">The name of the navigation property stored in the RelatedEntities container</param>
    void ReloadNavigationProperty(TEntity entity, string propertyName);

    /// <summary>
    /// Reload NavigationProperty from Database
    /// </summary>
    /// <param name="entity"></param>
    /// <param name="propertyName">The name of the navigation property</param>
    void ReloadCollectionProperty(TEntity entity, string propertyName);

    /// <summary>
    /// Insert method for generic statement
    /// </summary>
    /// <param name="t"></param>
    /// <returns></returns>
    TEntity Insert(TEntity t);

    /// <summary>
    /// Insert or update many at once (faster)
    /// </summary>
    /// <param name="entities"></param>
    /// <returns></returns>
    void AddRange(IEnumerable<TEntity> entities);

    /// <summary>
    /// An array argument binds to this params overload; other collections bind to the IEnumerable
    /// overload.
    /// </summary>
    void AddRange(params TEntity[] entities);

    /// <summary>
    /// Generic statement for update
    /// </summary>
    /// <param name="updated"></param>
    /// <param name="id"></param>
    /// <returns></returns>
    TEntity? Update(TEntity updated, long id);

    /// <summary>
    /// Update many at once (faster)
    /// </summary>
    /// <param name="entities"></param>
    /// <returns></returns>
    void UpdateRange(IEnumerable<TEntity> entities);


    /// <summary>
    /// Call for Insert or update. If object does not exist within database Insert is called, 
    /// update else. Uses primary key for packed values check, so this field
    /// should always be set by a serial value. (1,2,...,n)
    /// </summary>
    TEntity InsertOrUpdate(TEntity entity);

    /// <summary>
    /// DTO friendly statement for update of an DTO (data-transfer-object)
    /// </summary>
    /// <param name="updated"></param>
    /// <param name="id"></param>
    /// <returns></returns>
    Task<TEntity?> UpdateAsync(TEntity updated, long id, Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>>? include = null);

    /// <typeparam name="TDto"></typeparam>
    /// <param name="dto"></param>
    /// <param name="idExpression">Expression, defining how to get the id from the dto</param>
    /// <param name="mapper"></param>
    /// <param name="include"></param>
    /// <returns></returns>
    Task<TEntity?> UpdateFromAsync<TDto>(TDto dto, IMapper mapper, Expression<Func<TEntity, bool>> idExpression, Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>>? include = null);

    /// <summary>
    /// Check if the change tracker is aware of the fiven object
    /// </summary>
    bool IsAttached(TEntity entity);

    /// <summary>
    /// Reload entity, discards all changes (+deletes new entities, that are not saved yet)
    /// </summary>
    void Reload(TEntity entity);

    /// <summary>
    /// Create a shallow copy of the given entity via memberwise clone (not a deep copy, therefore a new entity with the same navigation properties)
    /// </summary>
    /// <param name="source"></param>
    TEntity ShallowCopy(TEntity source);

    /// <summary>
    /// Reports the state as EF Core's EntityState: Detached, Unchanged, Added, Modified or Deleted.
    /// </summary>
    EntityState GetState(TEntity entity);

    /// <summary>
    /// Takes the same EntityState values that GetState returns.
    /// </summary>
    void SetState(TEntity entity, EntityState state);
    /// <summary>
    /// Returns an int, unlike the long ids used by GetById and Delete; IsTracked takes the same int
    /// form.
    /// </summary>
    int GetTemporaryId(TEntity entity);

    /// <summary>Checks, if there is an entity with the given temporary Id in the change tracker. The Id is generated in the connectionMgr controller and returned as xyTempId, when a database item is created in the frontend</summary>
    bool IsTracked(int id);
}
