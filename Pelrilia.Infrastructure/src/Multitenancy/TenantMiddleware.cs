using Finbuckle.MultiTenant.Abstractions;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Infrastructure.Persistence.Context;

namespace Pelrilia.Infrastructure.Multitenancy;

/// <summary>
/// Refuses a request for an unknown tenant, and one for a deactivated tenant: its users can
/// neither sign in nor call the API.
/// </summary>
internal class TenantMiddleware : IMiddleware
{
    private readonly ITenantInfo _currentTenant;
    private readonly ApplicationDbContext _db;

    public TenantMiddleware(ITenantInfo currentTenant, ApplicationDbContext db) => (_currentTenant, _db) = (currentTenant, db);

    public async Task InvokeAsync(HttpContext context, RequestDelegate next)
    {
        if (context.Request.Path.StartsWithSegments("/api"))
        {
            var tenant = await _db.Set<WMTenantInfo>().FirstOrDefaultAsync(t => t.Id == _currentTenant.Id, context.RequestAborted)
                ?? throw new NotFoundException("Tenant not found.");
            if (!tenant.IsActive)
            {
                throw new ForbiddenException("Tenant is not active. Please contact the administrator.");
            }
        }

        await next(context);
    }
}
