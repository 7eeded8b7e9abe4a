namespace Pelrilia.Domain.Common.Contracts;

/// <summary>
/// Marks the entities that repositories are allowed to load and store.
/// </summary>
public interface IAggregateRoot
{
}
