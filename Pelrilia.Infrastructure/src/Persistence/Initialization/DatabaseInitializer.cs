/*
 * Prepares the database at start and seeds tenants. InitializeDatabasesAsync creates the schema,
 * adds the root tenant if absent, and then runs InitializeApplicationDbForTenantAsync for every
 * stored tenant. TenantService calls the same method for a tenant it has just created. Each tenant
 * is seeded in its own DI scope after its id is set as the background-job tenant.
 * ApplicationDbSeeder, resolved from that scope, ensures the Admin and Operator roles and their
 * permission claims, creates the admin user if missing, and then runs each ICustomSeeder. Each
 * step skips work already done, so the seeding can run on every start.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Infrastructure.Identity;
using Pelrilia.Infrastructure.Multitenancy;
using Pelrilia.Infrastructure.Persistence.Context;
using Pelrilia.Shared.Authorization;

namespace Pelrilia.Infrastructure.Persistence.Initialization;

/// <summary>
/// Makes the schema from the model, stores the root tenant, and seeds each tenant's default roles
/// and admin user.
/// </summary>
internal class DatabaseInitializer : IDatabaseInitializer
{
    private readonly ApplicationDbContext _db;
    private readonly IServiceProvider _serviceProvider;
    private readonly MultitenancySettings _settings;
    private readonly ILogger<DatabaseInitializer> _logger;

    public DatabaseInitializer(ApplicationDbContext db, IServiceProvider serviceProvider, IOptions<MultitenancySettings> settings, ILogger<DatabaseInitializer> logger) =>
        (_db, _serviceProvider, _settings, _logger) = (db, serviceProvider, settings.Value, logger);

    public async Task InitializeDatabasesAsync(CancellationToken cancellationToken)
    {
        // EnsureCreated builds the schema only when the database does not exist. It applies no
        // migrations and leaves an existing schema as it is.
        await _db.Database.EnsureCreatedAsync(cancellationToken);

        // The root tenant is added once. A later change to RootAdminEmail does not update the
        // stored row.
        if (await _db.Set<WMTenantInfo>().FirstOrDefaultAsync(t => t.Id == MultitenancyConstants.Root.Id, cancellationToken) is null)
        {
            _db.Set<WMTenantInfo>().Add(new WMTenantInfo(MultitenancyConstants.Root.Id, MultitenancyConstants.Root.Name, _settings.RootAdminEmail));
            await _db.SaveChangesAsync(cancellationToken);
        }

        // Includes the root tenant, so every start re-checks every tenant's roles and admin.
        foreach (var tenant in await _db.Set<WMTenantInfo>().ToListAsync(cancellationToken))
        {
            await InitializeApplicationDbForTenantAsync(tenant, cancellationToken);
        }
    }

    public async Task InitializeApplicationDbForTenantAsync(WMTenantInfo tenant, CancellationToken cancellationToken)
    {
        // The scope is disposed after seeding, so the services resolved for one tenant are not
        // reused for the next.
        using var scope = _serviceProvider.CreateScope();
        // The id is set before the seeder is resolved and run from the same scope, so the seeding
        // in this scope runs for this tenant.
        scope.ServiceProvider.GetRequiredService<IBackgroundJobTenantSetter>().SetTenantId(tenant.Id);
        await scope.ServiceProvider.GetRequiredService<ApplicationDbSeeder>().SeedDatabaseAsync(tenant, cancellationToken);
        _logger.LogInformation("Seeded tenant {TenantId}", tenant.Id);
    }
}

internal class ApplicationDbSeeder
{
    private readonly RoleManager<ApplicationRole> _roleManager;
    private readonly UserManager<ApplicationUser> _userManager;
    private readonly MultitenancySettings _settings;
    private readonly IEnumerable<ICustomSeeder> _seeders;

    public ApplicationDbSeeder(RoleManager<ApplicationRole> roleManager, UserManager<ApplicationUser> userManager, IOptions<MultitenancySettings> settings, IEnumerable<ICustomSeeder> seeders) =>
        (_roleManager, _userManager, _settings, _seeders) = (roleManager, userManager, settings.Value, seeders);

    public async Task SeedDatabaseAsync(WMTenantInfo tenant, CancellationToken cancellationToken)
    {
        bool isRoot = tenant.Id == MultitenancyConstants.Root.Id;
        // Only the root tenant's Admin role receives every permission; other tenants' Admin roles
        // get the Admin set.
        await SeedRoleAsync(WingsManRoles.Admin, RoleAccountType.WingsManAdmin, isRoot ? WingsManPermissions.All : WingsManPermissions.Admin);
        await SeedRoleAsync(WingsManRoles.Operator, RoleAccountType.OperatorAdmin, WingsManPermissions.Operator);
        // Roles are seeded first because the new admin user is added to the Admin role.
        await SeedAdminUserAsync(tenant);
        // Custom seeders run last, in the order they were registered.
        foreach (var seeder in _seeders)
        {
            await seeder.InitializeAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Creates the role if missing and adds the permissions it lacks.
    /// </summary>
    private async Task SeedRoleAsync(string roleName, RoleAccountType accountType, IEnumerable<WingsManPermission> permissions)
    {
        // Permissions are compared by claim value only. For example, a role holding {A} and asked
        // for {A, B} gains only B. Claims already held are never removed.
        var role = await _roleManager.FindByNameAsync(roleName);
        if (role is null)
        {
            // The description is the role name followed by " Role".
            role = new ApplicationRole(roleName, $"{roleName} Role") { DisplayName = roleName, AccountType = accountType };
            await _roleManager.CreateAsync(role);
        }

        var current = (await _roleManager.GetClaimsAsync(role)).Select(c => c.Value).ToHashSet();
        foreach (var permission in permissions.Where(p => !current.Contains(p.Name)))
        {
            await _roleManager.AddClaimAsync(role, new System.Security.Claims.Claim(PelriliaClaims.Permission, permission.Name));
        }
    }

    private async Task SeedAdminUserAsync(WMTenantInfo tenant)
    {
        // An empty admin e-mail skips the user. So does an existing user with that e-mail, whose
        // password is then left as it is.
        if (string.IsNullOrWhiteSpace(tenant.AdminEmail) || await _userManager.FindByEmailAsync(tenant.AdminEmail) is not null)
        {
            return;
        }

        var admin = new ApplicationUser
        {
            Email = tenant.AdminEmail,
            UserName = tenant.AdminEmail,
            FirstName = tenant.Id.Trim(),
            LastName = WingsManRoles.Admin,
            EmailConfirmed = true,
            PhoneNumberConfirmed = true,
            IsActive = true
        };
        // The default admin password must pass the configured Identity password rules, or seeding
        // throws with every error description joined.
        var result = await _userManager.CreateAsync(admin, _settings.DefaultAdminPassword);
        if (!result.Succeeded)
        {
            throw new InvalidOperationException($"Seeding the admin of tenant {tenant.Id} failed: {string.Join(", ", result.Errors.Select(e => e.Description))}");
        }

        await _userManager.AddToRoleAsync(admin, WingsManRoles.Admin);
    }
}

