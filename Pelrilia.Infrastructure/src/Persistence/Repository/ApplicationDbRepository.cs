/*
 * A generic repository over ApplicationDbContext that evaluates Ardalis specifications by hand.
 * ApplySpecification applies the query-filter bypass, tracking, criteria, includes, ordering and
 * paging in that order, and counts use the criteria alone. Every write method calls
 * SaveChangesAsync before returning. Updates of untracked entities go through AttachModifiedAsync.
 * It loads the stored row and marks only the properties that differ from it. Include and
 * ThenInclude are invoked by reflection because a specification gives their property types only at
 * run time.
 */
using System.Reflection;
using Ardalis.Specification;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Domain.Common.Contracts;
using Pelrilia.Infrastructure.Persistence.Context;

namespace Pelrilia.Infrastructure.Persistence.Repository;

/// <summary>
/// The repository of every aggregate root over ApplicationDbContext. Each write saves at once.
/// The context does not track queries, so an updated entity is attached with its stored values
/// as the original ones: only what really changed is written, and audited.
/// </summary>
public class ApplicationDbRepository<T> : IRepository<T>, IReadRepository<T>
    where T : class, IAggregateRoot
{
    private readonly ApplicationDbContext _db;

    public ApplicationDbRepository(ApplicationDbContext db) => _db = db;

    public async Task<T> AddAsync(T entity, CancellationToken cancellationToken = default)
    {
        // The entity is returned after saving, so a key generated by the database is already set
        // on it.
        _db.Set<T>().Add(entity);
        await SaveChangesAsync(cancellationToken);
        return entity;
    }

    public async Task<IEnumerable<T>> AddRangeAsync(IEnumerable<T> entities, CancellationToken cancellationToken = default)
    {
        // The input is enumerated once; the returned list holds the same instances that were
        // added.
        var list = entities.ToList();
        _db.Set<T>().AddRange(list);
        await SaveChangesAsync(cancellationToken);
        return list;
    }

    public async Task<int> UpdateAsync(T entity, CancellationToken cancellationToken = default)
    {
        await AttachModifiedAsync(entity, cancellationToken);
        return await SaveChangesAsync(cancellationToken);
    }

    public async Task<int> UpdateRangeAsync(IEnumerable<T> entities, CancellationToken cancellationToken = default)
    {
        // All entities are attached first and then saved in one SaveChangesAsync, so they are
        // written together in one transaction.
        foreach (var entity in entities)
        {
            await AttachModifiedAsync(entity, cancellationToken);
        }

        return await SaveChangesAsync(cancellationToken);
    }

    public async Task<int> DeleteAsync(T entity, CancellationToken cancellationToken = default)
    {
        // Remove also attaches an untracked entity, marked as Deleted.
        _db.Set<T>().Remove(entity);
        return await SaveChangesAsync(cancellationToken);
    }

    public async Task<int> DeleteRangeAsync(IEnumerable<T> entities, CancellationToken cancellationToken = default)
    {
        _db.Set<T>().RemoveRange(entities);
        return await SaveChangesAsync(cancellationToken);
    }

    public async Task<int> DeleteRangeAsync(ISpecification<T> specification, CancellationToken cancellationToken = default)
    {
        // Matching rows are loaded first and then deleted through the change tracker, not with a
        // set-based delete.
        var entities = await ApplySpecification(specification).ToListAsync(cancellationToken);
        return await DeleteRangeAsync(entities, cancellationToken);
    }

    public Task<int> SaveChangesAsync(CancellationToken cancellationToken = default) =>
        _db.SaveChangesAsync(cancellationToken);

    /// <summary>
    /// FindAsync returns an entity already tracked by this context without a query, and queries the
    /// database otherwise.
    /// </summary>
    public async Task<T?> GetByIdAsync<TId>(TId id, CancellationToken cancellationToken = default)
        where TId : notnull =>
        await _db.Set<T>().FindAsync([id], cancellationToken);

    public Task<T?> FirstOrDefaultAsync(ISpecification<T> specification, CancellationToken cancellationToken = default) =>
        ApplySpecification(specification).FirstOrDefaultAsync(cancellationToken);

    public Task<TResult?> FirstOrDefaultAsync<TResult>(ISpecification<T, TResult> specification, CancellationToken cancellationToken = default) =>
        ApplySpecification(specification).FirstOrDefaultAsync(cancellationToken);

    public Task<T?> SingleOrDefaultAsync(ISingleResultSpecification<T> specification, CancellationToken cancellationToken = default) =>
        ApplySpecification(specification).SingleOrDefaultAsync(cancellationToken);

    public Task<TResult?> SingleOrDefaultAsync<TResult>(ISingleResultSpecification<T, TResult> specification, CancellationToken cancellationToken = default) =>
        ApplySpecification(specification).SingleOrDefaultAsync(cancellationToken);

    public Task<List<T>> ListAsync(CancellationToken cancellationToken = default) =>
        _db.Set<T>().ToListAsync(cancellationToken);

    public async Task<List<T>> ListAsync(ISpecification<T> specification, CancellationToken cancellationToken = default)
    {
        var list = await ApplySpecification(specification).ToListAsync(cancellationToken);
        // The post-processing action runs in memory on the loaded rows.
        return specification.PostProcessingAction is null ? list : specification.PostProcessingAction(list).ToList();
    }

    public async Task<List<TResult>> ListAsync<TResult>(ISpecification<T, TResult> specification, CancellationToken cancellationToken = default)
    {
        var list = await ApplySpecification(specification).ToListAsync(cancellationToken);
        return specification.PostProcessingAction is null ? list : specification.PostProcessingAction(list).ToList();
    }

    /// <summary>
    /// Criteria only, with no includes, order or paging, so the count covers every match. For
    /// example, a specification taking 10 of 25 matches counts 25.
    /// </summary>
    public Task<int> CountAsync(ISpecification<T> specification, CancellationToken cancellationToken = default) =>
        ApplySpecification(specification, true).CountAsync(cancellationToken);

    public Task<int> CountAsync(CancellationToken cancellationToken = default) =>
        _db.Set<T>().CountAsync(cancellationToken);

    public Task<bool> AnyAsync(ISpecification<T> specification, CancellationToken cancellationToken = default) =>
        ApplySpecification(specification, true).AnyAsync(cancellationToken);

    public Task<bool> AnyAsync(CancellationToken cancellationToken = default) =>
        _db.Set<T>().AnyAsync(cancellationToken);

    public IAsyncEnumerable<T> AsAsyncEnumerable(ISpecification<T> specification) =>
        ApplySpecification(specification).AsAsyncEnumerable();

    /// <summary>
    /// An entity the context already tracks keeps its own change tracking and is left alone.
    /// </summary>
    private async Task AttachModifiedAsync(T entity, CancellationToken cancellationToken)
    {
        var entry = _db.Entry(entity);
        if (entry.State != EntityState.Detached)
        {
            return;
        }

        // Loads the stored row by the entity's key, before Update marks every property modified.
        var stored = await entry.GetDatabaseValuesAsync(cancellationToken);
        _db.Set<T>().Update(entity);
        // When no row is stored, the entity stays marked with every property modified.
        if (stored is null)
        {
            return;
        }

        // With the stored values as the originals, only real differences remain. For example,
        // stored Name "A" and Email "x" against an entity with Name "B" and Email "x" writes only
        // Name.
        entry.OriginalValues.SetValues(stored);
        // Key properties are skipped, because EF Core does not allow marking a key as modified.
        foreach (var property in entry.Properties.Where(p => !p.Metadata.IsPrimaryKey()))
        {
            property.IsModified = !Equals(property.OriginalValue, property.CurrentValue);
        }
    }

    private IQueryable<T> ApplySpecification(ISpecification<T> specification, bool evaluateCriteriaOnly = false)
    {
        var query = _db.Set<T>().AsQueryable();
        // A specification marked IBypassTenantFilter drops all global query filters, not only the
        // tenant filter.
        if (specification.IgnoreQueryFilters || specification is IBypassTenantFilter)
        {
            query = query.IgnoreQueryFilters();
        }

        if (specification.AsTracking)
        {
            query = query.AsTracking();
        }

        query = WhereEvaluator.Instance.GetQuery(query, specification);
        // Count and Any stop here, before includes, ordering and paging.
        if (evaluateCriteriaOnly)
        {
            return query;
        }

        foreach (var include in specification.IncludeExpressions)
        {
            query = ApplyInclude(query, include);
        }

        // Ordering comes before paging, so Skip and Take work on the ordered rows.
        query = OrderEvaluator.Instance.GetQuery(query, specification);
        return PaginationEvaluator.Instance.GetQuery(query, specification);
    }

    /// <summary>
    /// The projection is applied after paging, so the page is counted in entities.
    /// </summary>
    private IQueryable<TResult> ApplySpecification<TResult>(ISpecification<T, TResult> specification) =>
        ApplySpecification((ISpecification<T>)specification).Select(specification.Selector!);

    /// <summary>
    /// Selects the Include overload that takes a lambda, not a string path. Single throws when the
    /// type is first used if exactly one such overload is not found.
    /// </summary>
    private static readonly MethodInfo IncludeMethod = typeof(EntityFrameworkQueryableExtensions).GetMethods()
        .Single(m => m.Name == nameof(EntityFrameworkQueryableExtensions.Include)
            && m.GetParameters()[1].ParameterType != typeof(string));

    private static readonly MethodInfo[] ThenIncludeMethods = typeof(EntityFrameworkQueryableExtensions).GetMethods()
        .Where(m => m.Name == nameof(EntityFrameworkQueryableExtensions.ThenInclude))
        .ToArray();

    private static IQueryable<T> ApplyInclude(IQueryable<T> query, IncludeExpressionInfo include)
    {
        // The type of the navigation being included, which is the last generic argument of Include
        // or ThenInclude.
        var propertyType = include.LambdaExpression.ReturnType;
        if (include.Type == IncludeTypeEnum.Include)
        {
            return (IQueryable<T>)IncludeMethod.MakeGenericMethod(typeof(T), propertyType)
                .Invoke(null, [query, include.LambdaExpression])!;
        }

        // ThenInclude has one overload after a reference and one after a collection; the one whose
        // first parameter accepts the query built so far is taken.
        var previous = include.PreviousPropertyType!;
        // After a collection, the element type is what ThenInclude takes. For example,
        // ICollection<OrderLine> gives OrderLine, while a reference type such as Customer stays as
        // it is. string is excluded even though it is a sequence of char.
        var elementType = previous != typeof(string) && previous.IsGenericType
            && typeof(IEnumerable<>).MakeGenericType(previous.GetGenericArguments()[0]).IsAssignableFrom(previous)
                ? previous.GetGenericArguments()[0]
                : previous;
        foreach (var method in ThenIncludeMethods)
        {
            var candidate = method.MakeGenericMethod(typeof(T), elementType, propertyType);
            // The first parameter must accept the query built so far, and the second must accept
            // the lambda. This picks between the overload used after a reference and the one used
            // after a collection.
            if (candidate.GetParameters()[0].ParameterType.IsInstanceOfType(query)
                && candidate.GetParameters()[1].ParameterType.IsInstanceOfType(include.LambdaExpression))
            {
                return (IQueryable<T>)candidate.Invoke(null, [query, include.LambdaExpression])!;
            }
        }

        // Reached when neither ThenInclude overload fits the query and lambda.
        throw new InvalidOperationException($"No ThenInclude fits {include.LambdaExpression}.");
    }
}
