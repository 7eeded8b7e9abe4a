using Ardalis.Specification;
using Pelrilia.Domain.Common.Contracts;

namespace Pelrilia.Application.Common.Persistence;

/// <summary>
/// Read and write access to one aggregate root; every write is saved at once.
/// </summary>
public interface IRepository<T> : IRepositoryBase<T>
    where T : class, IAggregateRoot
{
}

/// <summary>
/// Read-only access to one aggregate root.
/// </summary>
public interface IReadRepository<T> : IReadRepositoryBase<T>
    where T : class, IAggregateRoot
{
}

/// <summary>
/// Put on a specification that background work runs for every tenant: the repository then
/// ignores the global query filters (tenant and soft delete).
/// </summary>
public interface IBypassTenantFilter
{
}

public interface IConnectionStringValidator
{
    Task<bool> TryValidateAsync(string connectionString, string? dbProvider = null, CancellationToken cancellationToken = default);
}
