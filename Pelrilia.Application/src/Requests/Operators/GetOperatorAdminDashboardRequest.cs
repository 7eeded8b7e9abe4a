/*
 * Builds the operator administrator dashboard for one operator within the caller's tenant: KPI
 * counts, document integration health, and the ten most recent documents, forms and occurrences.
 * Handle first runs three gates in order (role, operator ownership and tenant presence), and each
 * one throws ForbiddenException on failure; only then does it query. Counts and lists are awaited
 * one after another through read repositories and specifications that take the operator and
 * tenant. Reporter names for recent occurrences are looked up once per distinct user, and
 * integration health is classified from activity, failure count and last sync time.
 */
using System.Linq;
using Ardalis.Specification;
using MediatR;
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Dto;
using Pelrilia.Application.Identity.Users;
using Pelrilia.Domain.Schema;
using Pelrilia.Core.Domain.Schema;
using Pelrilia.Shared.Authorization;

namespace Pelrilia.Application.Requests.Operators;

/// <summary>
/// Carries only the operator whose dashboard is requested; the handler refuses it unless it equals
/// the caller's own operator.
/// </summary>
public class GetOperatorAdminDashboardRequest : IRequest<OperatorAdminDashboardDto>
{
    public Guid OperatorId { get; set; }

    public GetOperatorAdminDashboardRequest()
    {
    }
}

public class GetOperatorAdminDashboardRequestHandler : IRequestHandler<GetOperatorAdminDashboardRequest, OperatorAdminDashboardDto>
{
    private readonly IReadRepository<SyncedDocument> _documentRepository;
    private readonly IReadRepository<JotformForm> _jotformFormRepository;
    private readonly IReadRepository<Domain.Schema.Occurrence> _occurrenceRepository;
    private readonly IReadRepository<DocumentIntegration> _integrationRepository;
    private readonly ICurrentUser _currentUser;
    private readonly IUserService _userService;

    public GetOperatorAdminDashboardRequestHandler(
        IReadRepository<SyncedDocument> documentRepository,
        IReadRepository<JotformForm> jotformFormRepository,
        IReadRepository<Domain.Schema.Occurrence> occurrenceRepository,
        IReadRepository<DocumentIntegration> integrationRepository,
        ICurrentUser currentUser,
        IUserService userService)
    {
        _documentRepository = documentRepository;
        _jotformFormRepository = jotformFormRepository;
        _occurrenceRepository = occurrenceRepository;
        _integrationRepository = integrationRepository;
        _currentUser = currentUser;
        _userService = userService;
    }

    public async Task<OperatorAdminDashboardDto> Handle(GetOperatorAdminDashboardRequest request, CancellationToken cancellationToken)
    {
        // The role check runs first, so a user without an operator admin role is refused before
        // the operator Id is compared or any data is read.
        await EnsureOperatorAdminOnlyAsync(cancellationToken).ConfigureAwait(false);

        await EnsureRequestOperatorMatchesUserAsync(request.OperatorId, cancellationToken).ConfigureAwait(false);

        var tenant = _currentUser.GetTenant();
        // A whitespace-only tenant counts as missing. This value is passed to every specification
        // below.
        if (string.IsNullOrWhiteSpace(tenant))
        {
            throw new ForbiddenException("Tenant context is required.");
        }

        var userCounts = await _userService.GetOperatorUserActiveInactiveCountsAsync(request.OperatorId, cancellationToken).ConfigureAwait(false);
        var totalDocuments = await _documentRepository.CountAsync(
            new CountDocumentsByOperatorSpecification(request.OperatorId, tenant), cancellationToken).ConfigureAwait(false);
        var totalOccurrences = await _occurrenceRepository.CountAsync(
            new CountOccurrencesByOperatorSpecification(request.OperatorId, tenant), cancellationToken).ConfigureAwait(false);
        // The same form repository is counted twice with different specifications, once for
        // training forms and once for mobile forms.
        var totalTraining = await _jotformFormRepository.CountAsync(
            new CountTrainingJotformFormsByOperatorSpecification(request.OperatorId, tenant), cancellationToken).ConfigureAwait(false);
        var totalForms = await _jotformFormRepository.CountAsync(
            new CountMobileJotformFormsByOperatorSpecification(request.OperatorId, tenant), cancellationToken).ConfigureAwait(false);

        var integrations = await _integrationRepository.ListAsync(
            new ListDocumentIntegrationsByOperatorSpecification(request.OperatorId, tenant), cancellationToken).ConfigureAwait(false);
        // Each recent list is capped at 10 by the value passed to its specification.
        var recentDocs = await _documentRepository.ListAsync(
            new RecentSyncedDocumentsByOperatorSpecification(request.OperatorId, tenant, 10), cancellationToken).ConfigureAwait(false);
        var recentForms = await _jotformFormRepository.ListAsync(
            new RecentJotformFormsByOperatorSpecification(request.OperatorId, tenant, 10), cancellationToken).ConfigureAwait(false);
        var recentOccurrences = await _occurrenceRepository.ListAsync(
            new RecentOccurrencesByOperatorSpecification(request.OperatorId, tenant, 10), cancellationToken).ConfigureAwait(false);

        var reporterNameByUserId = await BuildReporterDisplayNamesAsync(recentOccurrences, cancellationToken).ConfigureAwait(false);

        // Taken once so every integration in this response is judged against the same instant.
        var now = DateTime.UtcNow;
        return new OperatorAdminDashboardDto
        {
            Kpis = new OperatorAdminDashboardKpisDto
            {
                TotalUsersActive = userCounts.ActiveUsers,
                TotalUsersInactive = userCounts.InactiveUsers,
                TotalDocuments = totalDocuments,
                TotalOccurrences = totalOccurrences,
                TotalTrainingForms = totalTraining,
                TotalMobileForms = totalForms
            },
            DocumentIntegrations = integrations.Select(i => new OperatorAdminDashboardIntegrationDto
            {
                Id = i.Id,
                Name = i.Name,
                IntegrationType = i.Provider,
                IsActive = i.IsActive,
                LastSyncAt = i.LastSyncAt,
                FailedSyncAttempts = i.FailedSyncAttempts,
                HealthStatus = ComputeIntegrationHealth(i, now)
            }).ToList(),
            RecentDocuments = recentDocs.Select(d => new OperatorAdminDashboardRecentDocumentDto
            {
                Id = d.Id,
                Title = d.Title,
                FileName = d.FileName,
                SyncedAt = d.SyncedAt
            }).ToList(),
            RecentForms = recentForms.Select(f => new OperatorAdminDashboardRecentFormDto
            {
                Id = f.Id,
                Title = f.Title,
                IsTraining = f.IsTraining,
                IsForm = f.IsForm,
                LastSyncedAt = f.LastSyncedAt
            }).ToList(),
            RecentOccurrences = recentOccurrences.Select(o => new OperatorAdminDashboardRecentOccurrenceDto
            {
                Id = o.Id,
                ReportNumber = o.ReportNumber,
                ReportTitle = o.ReportTitle,
                ReportedByUserName = string.IsNullOrWhiteSpace(o.ReportedByUserId)
                    ? null
                    : reporterNameByUserId.GetValueOrDefault(o.ReportedByUserId),
                CreatedOn = o.CreatedOn
            }).ToList()
        };
    }

    private async Task<Dictionary<string, string?>> BuildReporterDisplayNamesAsync(
        IReadOnlyList<Domain.Schema.Occurrence> occurrences, CancellationToken cancellationToken)
    {
        // Blank reporter Ids are dropped and duplicates merged with ordinal, case-sensitive
        // comparison, so three occurrences by the same user cost one user lookup.
        var ids = occurrences
            .Select(o => o.ReportedByUserId)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.Ordinal)
            .ToList();

        var map = new Dictionary<string, string?>(StringComparer.Ordinal);
        foreach (var id in ids)
        {
            try
            {
                // Lookups run one at a time. A NotFoundException stores null for that Id, while
                // any other exception from GetAsync fails the whole dashboard request.
                var user = await _userService.GetAsync(id, cancellationToken).ConfigureAwait(false);
                map[id] = FormatReporterDisplayName(user);
            }
            catch (NotFoundException)
            {
                map[id] = null;
            }
        }

        return map;
    }

    /// <summary>
    /// Preference order is trimmed first and last name, then user name, then email, else null. For
    /// example, FirstName " Ann " with a null LastName gives "Ann", because the outer Trim removes
    /// the space left by the missing part. If both names are blank, UserName is used.
    /// </summary>
    private static string? FormatReporterDisplayName(UserDetailsDto user)
    {
        var fn = user.FirstName?.Trim() ?? string.Empty;
        var ln = user.LastName?.Trim() ?? string.Empty;
        var combined = $"{fn} {ln}".Trim();
        if (combined.Length > 0)
        {
            return combined;
        }

        if (!string.IsNullOrWhiteSpace(user.UserName))
        {
            return user.UserName.Trim();
        }

        if (!string.IsNullOrWhiteSpace(user.Email))
        {
            return user.Email.Trim();
        }

        return null;
    }

    private async Task EnsureOperatorAdminOnlyAsync(CancellationToken cancellationToken)
    {
        var userId = _currentUser.GetUserId().ToString();
        // Disabled roles are filtered out, so a disabled operator admin role does not count.
        var roles = (await _userService.GetRolesAsync(userId, cancellationToken).ConfigureAwait(false))
            .Where(r => r.Enabled)
            .ToList();

        var hasOperatorRole = roles.Exists(r => r.AccountType == RoleAccountType.OperatorAdmin);
        var hasProviderRole = roles.Exists(r => r.AccountType == RoleAccountType.Provider);
        // Any enabled Provider role blocks access, even when an enabled OperatorAdmin role is also
        // present.
        if (!hasOperatorRole || hasProviderRole)
        {
            throw new ForbiddenException("This dashboard is only available to operator administrators.");
        }
    }

    private async Task EnsureRequestOperatorMatchesUserAsync(Guid operatorId, CancellationToken cancellationToken)
    {
        // The operator Id claim is preferred. Only when it is blank is the user record fetched for
        // its OperatorId.
        var fromClaims = _currentUser.GetOperatorId();
        var userOperatorId = fromClaims;

        if (string.IsNullOrWhiteSpace(userOperatorId))
        {
            var user = await _userService.GetAsync(_currentUser.GetUserId().ToString(), cancellationToken).ConfigureAwait(false);
            userOperatorId = user.OperatorId;
        }

        // A blank or non-GUID value is refused the same way as a mismatch; a stored value of "abc"
        // fails to parse and throws.
        if (string.IsNullOrWhiteSpace(userOperatorId) || !Guid.TryParse(userOperatorId, out var uid) || uid != operatorId)
        {
            throw new ForbiddenException("You can only access your own operator dashboard.");
        }
    }

    /// <summary>
    /// Checks run in a fixed order and the first match wins: inactive, then 5 or more failures is
    /// Error, 1 to 4 is Degraded, never synced is Pending, a last sync more than 72 hours before
    /// now is Stale, otherwise Healthy. For example, an active integration with 2 failures is
    /// Degraded even if it synced an hour ago. One last synced exactly 72 hours ago is not earlier
    /// than the cutoff, so it is Healthy.
    /// </summary>
    private static string ComputeIntegrationHealth(DocumentIntegration integration, DateTime utcNow)
    {
        if (!integration.IsActive)
        {
            return "Inactive";
        }

        if (integration.FailedSyncAttempts >= 5)
        {
            return "Error";
        }

        if (integration.FailedSyncAttempts > 0)
        {
            return "Degraded";
        }

        if (!integration.LastSyncAt.HasValue)
        {
            return "Pending";
        }

        if (integration.LastSyncAt.Value < utcNow.AddHours(-72))
        {
            return "Stale";
        }

        return "Healthy";
    }
}
