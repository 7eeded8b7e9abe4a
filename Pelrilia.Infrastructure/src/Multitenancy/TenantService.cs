/*
 * Reads and changes tenants in ApplicationDbContext, throwing NotFound or Conflict exceptions
 * whose messages go through the localizer. CreateAsync checks the id and plan, saves the tenant,
 * and then hands it to the database initializer for seeding. Activation and plan upgrades are
 * single UPDATE statements through ExecuteUpdateAsync. These statements bypass the change tracker
 * and need no SaveChanges, and a zero row count is how a missing tenant is detected.
 */
using Mapster;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.Extensions.Localization;
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Multitenancy;
using Pelrilia.Infrastructure.Persistence.Context;
using Pelrilia.Infrastructure.Persistence.Initialization;

namespace Pelrilia.Infrastructure.Multitenancy;

internal class TenantService : ITenantService
{
    private readonly ApplicationDbContext _db;
    private readonly IDatabaseInitializer _initializer;
    private readonly IStringLocalizer<TenantService> _t;

    public TenantService(ApplicationDbContext db, IDatabaseInitializer initializer, IStringLocalizer<TenantService> localizer) =>
        (_db, _initializer, _t) = (db, initializer, localizer);

    private IQueryable<WMTenantInfo> Tenants => _db.Set<WMTenantInfo>();

    /// <summary>
    /// Ordered by id and mapped with Mapster after the rows are loaded.
    /// </summary>
    public async Task<List<TenantDto>> GetAllAsync(CancellationToken cancellationToken) =>
        (await Tenants.OrderBy(t => t.Id).ToListAsync(cancellationToken)).Adapt<List<TenantDto>>();

    public async Task<TenantDto> GetByIdAsync(string id, CancellationToken cancellationToken) =>
        (await Tenants.FirstOrDefaultAsync(t => t.Id == id, cancellationToken))?.Adapt<TenantDto>()
        ?? throw new NotFoundException(_t["Tenant Not Found."]);

    /// <summary>
    /// Stores the tenant, then seeds its default roles and its admin user (the default admin
    /// password), as the root tenant is seeded at start.
    /// </summary>
    public async Task<string> CreateAsync(CreateTenantRequest request, CancellationToken cancellationToken)
    {
        // A duplicate id is refused before anything is written.
        if (await Tenants.AnyAsync(t => t.Id == request.Id, cancellationToken))
        {
            throw new ConflictException(string.Format(_t["Tenant {0} already exists."], request.Id));
        }

        // A null plan passes; only a given plan id that does not exist throws.
        await EnsurePlanExistsAsync(request.SubscriptionPlanId, cancellationToken);
        var tenant = new WMTenantInfo(request.Id, request.Name, request.AdminEmail, request.SubscriptionPlanId);
        _db.Add(tenant);
        // The tenant is saved before seeding, so a failure while seeding leaves the tenant row
        // stored.
        await _db.SaveChangesAsync(cancellationToken);
        await _initializer.InitializeApplicationDbForTenantAsync(tenant, cancellationToken);
        return tenant.Id;
    }

    /// <summary>
    /// The message key is chosen before the update and filled with the id once the row is found.
    /// </summary>
    public Task<string> SetActiveAsync(string id, bool isActive, CancellationToken cancellationToken) =>
        UpdateAsync(id, s => s.SetProperty(t => t.IsActive, isActive), isActive ? "Tenant {0} is now Activated." : "Tenant {0} is now Deactivated.", cancellationToken);

    public async Task<string> UpgradeSubscriptionAsync(string id, Guid subscriptionPlanId, CancellationToken cancellationToken)
    {
        await EnsurePlanExistsAsync(subscriptionPlanId, cancellationToken);
        return await UpdateAsync(id, s => s.SetProperty(t => t.SubscriptionPlanId, subscriptionPlanId), "Tenant {0}'s Subscription Upgraded.", cancellationToken);
    }

    private async Task EnsurePlanExistsAsync(Guid? planId, CancellationToken cancellationToken)
    {
        if (planId is { } id && !await _db.SubscriptionPlans.AnyAsync(p => p.Id == id, cancellationToken))
        {
            throw new NotFoundException(_t["Subscription Plan Not Found."]);
        }
    }

    /// <summary>
    /// Updates the matching row in the database and counts the affected rows. For example, an
    /// unknown id "acme" updates 0 rows and throws. A known id gives the localized message with {0}
    /// replaced by the id.
    /// </summary>
    private async Task<string> UpdateAsync(string id, Action<UpdateSettersBuilder<WMTenantInfo>> set, string message, CancellationToken cancellationToken)
    {
        if (await Tenants.Where(t => t.Id == id).ExecuteUpdateAsync(set, cancellationToken) == 0)
        {
            throw new NotFoundException(_t["Tenant Not Found."]);
        }

        return string.Format(_t[message], id);
    }
}
