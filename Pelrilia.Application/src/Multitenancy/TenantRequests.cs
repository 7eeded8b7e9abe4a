/*
 * Wires tenant requests to ITenantService: each request is a small record or class, and one
 * handler class answers all six by forwarding each to a single service call. Activation and
 * deactivation differ only in the flag they pass to SetActiveAsync. CreateTenantRequest is the one
 * request given a validator in this file.
 */
namespace Pelrilia.Application.Multitenancy;

/// <summary>
/// The tenant store (MultiTenancy.Tenants); a new tenant is seeded with its default roles and admin user.
/// </summary>
public interface ITenantService : ITransientService
{
    Task<List<TenantDto>> GetAllAsync(CancellationToken cancellationToken);

    Task<TenantDto> GetByIdAsync(string id, CancellationToken cancellationToken);

    Task<string> CreateAsync(CreateTenantRequest request, CancellationToken cancellationToken);

    Task<string> SetActiveAsync(string id, bool isActive, CancellationToken cancellationToken);

    Task<string> UpgradeSubscriptionAsync(string id, Guid subscriptionPlanId, CancellationToken cancellationToken);
}

public class TenantDto
{
    public string Id { get; set; } = default!;
    public string Name { get; set; } = default!;
    public string AdminEmail { get; set; } = default!;
    public bool IsActive { get; set; }
    public Guid? SubscriptionPlanId { get; set; }
}

public record GetAllTenantsRequest : IRequest<List<TenantDto>>;

public record GetTenantRequest(string TenantId) : IRequest<TenantDto>;

public class CreateTenantRequest : IRequest<string>
{
    public string Id { get; set; } = default!;
    public string Name { get; set; } = default!;
    public string AdminEmail { get; set; } = default!;
    /// <summary>
    /// SubscriptionPlanId is nullable and has no rule in the validator, so a create request without
    /// a plan passes validation.
    /// </summary>
    public Guid? SubscriptionPlanId { get; set; }
}

public class CreateTenantRequestValidator : CustomValidator<CreateTenantRequest>
{
    public CreateTenantRequestValidator()
    {
        // Id must be present and at most 64 characters; an id of 65 characters is rejected before
        // the handler runs.
        RuleFor(t => t.Id).NotEmpty().MaximumLength(64);
        RuleFor(t => t.Name).NotEmpty();
        // AdminEmail must be present and shaped like an e-mail address; Name has no length cap.
        RuleFor(t => t.AdminEmail).NotEmpty().EmailAddress();
    }
}

public record ActivateTenantRequest(string TenantId) : IRequest<string>;

public record DeactivateTenantRequest(string TenantId) : IRequest<string>;

public class UpgradeSubscriptionRequest : IRequest<string>
{
    /// <summary>
    /// Keeps the lower-case name tenantid, and the handler reads it under that exact name.
    /// </summary>
    public string tenantid { get; set; } = default!;
    public Guid SubscriptionPlanId { get; set; }
}

/// <summary>
/// The service comes in through the primary constructor and is shared by all six Handle methods;
/// the handler keeps no state of its own.
/// </summary>
public class TenantRequestHandlers(ITenantService tenants) :
    IRequestHandler<GetAllTenantsRequest, List<TenantDto>>,
    IRequestHandler<GetTenantRequest, TenantDto>,
    IRequestHandler<CreateTenantRequest, string>,
    IRequestHandler<ActivateTenantRequest, string>,
    IRequestHandler<DeactivateTenantRequest, string>,
    IRequestHandler<UpgradeSubscriptionRequest, string>
{
    public Task<List<TenantDto>> Handle(GetAllTenantsRequest request, CancellationToken cancellationToken) =>
        tenants.GetAllAsync(cancellationToken);

    public Task<TenantDto> Handle(GetTenantRequest request, CancellationToken cancellationToken) =>
        tenants.GetByIdAsync(request.TenantId, cancellationToken);

    public Task<string> Handle(CreateTenantRequest request, CancellationToken cancellationToken) =>
        tenants.CreateAsync(request, cancellationToken);

    public Task<string> Handle(ActivateTenantRequest request, CancellationToken cancellationToken) =>
        tenants.SetActiveAsync(request.TenantId, true, cancellationToken);

    public Task<string> Handle(DeactivateTenantRequest request, CancellationToken cancellationToken) =>
        tenants.SetActiveAsync(request.TenantId, false, cancellationToken);

    /// <summary>
    /// Passes only the tenant id and the plan id from the request to the service.
    /// </summary>
    public Task<string> Handle(UpgradeSubscriptionRequest request, CancellationToken cancellationToken) =>
        tenants.UpgradeSubscriptionAsync(request.tenantid, request.SubscriptionPlanId, cancellationToken);
}
