/*
 * Internal contract to initialize databases as a whole, or the application database for one given
 * tenant.
 */
using Pelrilia.Infrastructure.Multitenancy;

namespace Pelrilia.Infrastructure.Persistence.Initialization;

internal interface IDatabaseInitializer
{
    Task InitializeDatabasesAsync(CancellationToken cancellationToken);

    Task InitializeApplicationDbForTenantAsync(WMTenantInfo tenant, CancellationToken cancellationToken);
}
