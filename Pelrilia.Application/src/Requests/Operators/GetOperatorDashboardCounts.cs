/*
 * Produces the six totals shown on an operator's dashboard: active contacts, active links,
 * documents, training forms, mobile forms and enabled bulletins. The handler first enforces
 * access. An Operator may read only its own operator id, and a RoleId must exist, belong to this
 * operator and, for users who are neither Admin nor Operator, be one of their enabled roles. It
 * then runs one count query per total, each scoped by operator id and the current tenant, and
 * packs the results into a DTO. CountBulletinsByOperatorSpecification supplies the filter for the
 * bulletin total.
 */
using Ardalis.Specification;
using MediatR;
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Dto;
using Pelrilia.Application.Identity.Users;
using Pelrilia.Core.Domain.Schema;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.Operators;

/// <summary>
/// Input for the dashboard counts; RoleId is optional and, when present, both triggers the role
/// checks and changes how the document total is computed.
/// </summary>
public class GetOperatorDashboardCountsRequest : IRequest<OperatorDashboardCountsDto>
{
    public Guid OperatorId { get; set; }
    public string? RoleId { get; set; }
}

public class GetOperatorDashboardCountsRequestHandler : IRequestHandler<GetOperatorDashboardCountsRequest, OperatorDashboardCountsDto>
{
    private readonly IReadRepository<OperatorContact> _contactRepository;
    private readonly IReadRepository<OperatorLink> _linkRepository;
    private readonly IReadRepository<SyncedDocument> _documentRepository;
    private readonly IReadRepository<RoleDocumentAccess> _roleDocumentAccessRepository;
    private readonly IReadRepository<JotformForm> _jotformFormRepository;
    private readonly IReadRepository<Bulletin> _bulletinRepository;
    private readonly ICurrentUser _currentUser;
    private readonly IUserService _userService;

    public GetOperatorDashboardCountsRequestHandler(
        IReadRepository<OperatorContact> contactRepository,
        IReadRepository<OperatorLink> linkRepository,
        IReadRepository<SyncedDocument> documentRepository,
        IReadRepository<RoleDocumentAccess> roleDocumentAccessRepository,
        IReadRepository<JotformForm> jotformFormRepository,
        IReadRepository<Bulletin> bulletinRepository,
        ICurrentUser currentUser,
        IUserService userService)
    {
        _contactRepository = contactRepository;
        _linkRepository = linkRepository;
        _documentRepository = documentRepository;
        _roleDocumentAccessRepository = roleDocumentAccessRepository;
        _jotformFormRepository = jotformFormRepository;
        _bulletinRepository = bulletinRepository;
        _currentUser = currentUser;
        _userService = userService;
    }

    public async Task<OperatorDashboardCountsDto> Handle(GetOperatorDashboardCountsRequest request, CancellationToken cancellationToken)
    {
        // Operators can only access their own dashboard
        if (_currentUser.IsInRole("Operator"))
        {
            // The operator id arrives as a string claim; a missing, blank or non-Guid value is
            // rejected the same way as a mismatch, so an Operator without a usable claim cannot
            // read any dashboard.
            var operatorIdClaim = _currentUser.GetOperatorId();
            if (string.IsNullOrWhiteSpace(operatorIdClaim) || !Guid.TryParse(operatorIdClaim, out var operatorId))
                throw new ForbiddenException("You can only access your own dashboard.");

            // Example: the claim parses to operator A and the request asks for operator B, so the
            // call is forbidden even if B is in the same tenant.
            if (request.OperatorId != operatorId)
                throw new ForbiddenException("You can only access your own dashboard.");
        }

        // The tenant is read once and passed to every count specification; the bulletin spec drops
        // its tenant condition when this is null or empty, while the contact and link specs
        // compare it directly.
        var tenant = _currentUser.GetTenant();

        // Role checks run only when a RoleId is supplied; without one, the documents are counted
        // for the whole operator.
        if (!string.IsNullOrWhiteSpace(request.RoleId))
        {
            // Returns whether the role exists and the operator it is tied to, if any.
            var (roleExists, roleOperatorId) = await _userService.GetIdentityRoleMetadataAsync(request.RoleId, cancellationToken);
            if (!roleExists)
                throw new NotFoundException("Role not found.");

            // A role with no operator id passes this check, while a role tied to operator A used
            // in a request for operator B is rejected.
            if (roleOperatorId.HasValue && roleOperatorId.Value != request.OperatorId)
                throw new ForbiddenException("Role does not belong to this operator.");

            // Non-admin/non-operator users may only query dashboard with roles they're assigned.
            if (!_currentUser.IsInRole("Admin") && !_currentUser.IsInRole("Operator"))
            {
                // The caller's roles are fetched by user id, and a matching role that is disabled
                // does not count as held.
                var allowedRoles = await _userService.GetRolesAsync(_currentUser.GetUserId().ToString(), cancellationToken);
                var hasRole = allowedRoles.Exists(r => r.RoleId == request.RoleId && r.Enabled);
                if (!hasRole)
                    throw new ForbiddenException("You cannot query dashboard counts for this role.");
            }
        }

        // Count active contacts (Type = "Operator" or "Quick")
        var totalContacts = await _contactRepository.CountAsync(
            new CountContactsByOperatorSpecification(request.OperatorId, tenant),
            cancellationToken);

        // Count active links
        var totalLinks = await _linkRepository.CountAsync(
            new CountLinksByOperatorSpecification(request.OperatorId, tenant),
            cancellationToken);

        // Count documents (filtered by role when role is specified)
        int totalDocuments;
        // Documents are the only total that depends on the role: with a RoleId the count runs over
        // role-document access rows instead of synced documents, so the two cases query different
        // repositories.
        if (string.IsNullOrWhiteSpace(request.RoleId))
        {
            // No role specified - return total count
            totalDocuments = await _documentRepository.CountAsync(
                new CountDocumentsByOperatorSpecification(request.OperatorId, tenant),
                cancellationToken);
        }
        else
        {
            // Role specified - apply role-based filtering
            totalDocuments = await _roleDocumentAccessRepository.CountAsync(
                new CountDocumentsByOperatorAndRoleSpecification(request.RoleId, request.OperatorId, tenant),
                cancellationToken);
        }

        // Count training forms (synchronized forms marked as training)
        var totalTrainingJotform = await _jotformFormRepository.CountAsync(
            new CountTrainingJotformFormsByOperatorSpecification(request.OperatorId, tenant),
            cancellationToken);

        // Count Jotform forms
        var totalForms = await _jotformFormRepository.CountAsync(
            new CountMobileJotformFormsByOperatorSpecification(request.OperatorId, tenant),
            cancellationToken);

        // Count bulletins
        var totalBulletins = await _bulletinRepository.CountAsync(
            new CountBulletinsByOperatorSpecification(request.OperatorId, tenant),
            cancellationToken);

        // The totals are awaited one after another, so this DTO is built only after all six
        // queries finish, and any query that throws aborts the whole request.
        return new OperatorDashboardCountsDto
        {
            TotalContacts = totalContacts,
            TotalLinks = totalLinks,
            TotalDocuments = totalDocuments,
            TotalTrainingJotform = totalTrainingJotform,
            TotalForms = totalForms,
            TotalBulletins = totalBulletins
        };
    }
}

// Specifications for counting
public class CountBulletinsByOperatorSpecification : Specification<Bulletin>
{
    /// <summary>
    /// Counts only the enabled bulletins of the given operator; an empty or null tenant removes the
    /// tenant condition, so the count then covers that operator id across tenants.
    /// </summary>
    public CountBulletinsByOperatorSpecification(Guid operatorId, string tenantId)
    {
        Query.Where(b => b.OperatorId == operatorId && b.IsEnabled);

        if (!string.IsNullOrEmpty(tenantId))
        {
            Query.Where(b => b.TenantId == tenantId);
        }
    }
}
