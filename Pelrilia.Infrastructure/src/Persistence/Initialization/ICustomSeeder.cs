/*
 * Contract for one asynchronous, cancellable seeding step in persistence initialization.
 */
namespace Pelrilia.Infrastructure.Persistence.Initialization;

public interface ICustomSeeder
{
    Task InitializeAsync(CancellationToken cancellationToken);
}
