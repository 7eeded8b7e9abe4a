/*
 * Creates a new document integration for an operator. It also adds the integration's default
 * publication category and, when needed, schedules its recurring sync. The steps run in order:
 * authorization first, then two conflict lookups within the current tenant, then building the
 * entity from the request with provider-specific credential handling. Only after that are the
 * integration and its "General" category added, and the sync job is scheduled last. The returned
 * Guid is the new integration's Id.
 */
using MediatR;
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Identity.Users;
using Pelrilia.Core.Domain.Schema;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.DocumentIntegrations;

/// <summary>
/// Create a new document integration.
/// </summary>
public class CreateDocumentIntegrationRequestHandler(
    IRepository<DocumentIntegration> repository,
    IRepository<PublicationCategory> publicationCategoryRepository,
    ICurrentUser currentUser,
    ICredentialEncryptionService encryptionService,
    IUserService userService,
    IRecurringJobScheduler recurringJobScheduler)
    : IRequestHandler<CreateDocumentIntegrationRequest, Guid>
{
    /// <summary>
    /// Every check below throws before anything is saved. A rejected request therefore adds no
    /// integration and no category.
    /// </summary>
    public async Task<Guid> Handle(CreateDocumentIntegrationRequest request, CancellationToken cancellationToken)
    {
        var operatorId = request.OperatorId;
        // An empty operator id is rejected before any lookup. It raises UnauthorizedException
        // rather than a validation error.
        if (operatorId == Guid.Empty)
        {
            throw new UnauthorizedException("Operator ID is required.");
        }

        // Non-admin users can only create integrations for their own operator
        if (!currentUser.IsInRole("Admin"))
        {
            // Admins skip this step. Other users must resolve to exactly the operator id in the
            // request.
            var currentUserOperatorId = await DocumentIntegrationOperatorAccess.ResolveCurrentUserOperatorIdAsync(currentUser, userService, cancellationToken);
            if (operatorId != currentUserOperatorId)
            {
                throw new UnauthorizedException("You can only create document integrations for your own operator.");
            }
        }

        // Check if operator already has an active integration
        var activeIntegrationSpec = new GetActiveIntegrationByOperatorSpecification(
            operatorId,
            currentUser.GetTenant());
        // The active-integration check runs before the name check. An operator that already has an
        // active integration gets this conflict even if the name also clashes.
        var existingActiveIntegration = await repository.FirstOrDefaultAsync(activeIntegrationSpec, cancellationToken);
        if (existingActiveIntegration is not null)
        {
            throw new ConflictException(
                $"Your operator already has an active integration ({existingActiveIntegration.Provider}: '{existingActiveIntegration.Name}'). " +
                $"Please deactivate it before creating a new one, or update the existing integration instead.");
        }

        // Check if name already exists for this operator
        var nameSpec = new GetDocumentIntegrationByNameSpecification(request.Name, operatorId, currentUser.GetTenant());
        // Names must be unique per operator and tenant. The same name under another operator
        // passes.
        var existing = await repository.FirstOrDefaultAsync(nameSpec, cancellationToken);
        if (existing is not null)
        {
            throw new ConflictException($"An integration with name '{request.Name}' already exists for your operator.");
        }

        // The match ignores case, so "clickhelp" and "CLICKHELP" both take the ClickHelp path.
        var isClickHelp = request.Provider.Equals("ClickHelp", StringComparison.OrdinalIgnoreCase);
        // ClickHelp uses username + API key for Basic auth; store login in Username, never store API token in Password
        var username = request.Username ?? string.Empty;
        // Null username and password become empty strings, so the constructor never receives null
        // for them.
        var password = request.Password ?? string.Empty;
        if (isClickHelp && string.IsNullOrWhiteSpace(username))
        {
            // This is raised only for ClickHelp. Other providers accept an empty username.
            throw new ArgumentException("ClickHelp account login is required (provide in Username field). ClickHelp uses Username (login) and ApiKey for Basic authentication.");
        }
        // For ClickHelp the request password is dropped and an empty string is stored. Other
        // providers always get the encrypted result, even of an empty password.
        var encryptedPassword = isClickHelp ? string.Empty : encryptionService.Encrypt(password);

        var integration = new DocumentIntegration(
            operatorId,
            request.Name,
            request.Provider,
            request.BaseUrl,
            username,
            encryptedPassword);

        // Set optional provider-specific fields
        if (!string.IsNullOrEmpty(request.ApiKey))
        {
            integration.SetApiKey(request.ApiKey);
        }

        if (!string.IsNullOrEmpty(request.ProjectId))
        {
            integration.SetProjectId(request.ProjectId);
        }

        if (!string.IsNullOrEmpty(request.BaseFolder))
        {
            integration.SetBaseFolder(request.BaseFolder);
        }

        // Zero or negative values leave the entity's own interval. For example, 0 keeps the
        // default and 30 sets 30.
        if (request.SyncIntervalMinutes > 0)
        {
            integration.SetSyncInterval(request.SyncIntervalMinutes);
        }

        // Auto-sync is only ever switched off here. A true value leaves the entity's default as it
        // is.
        if (!request.IsAutoSync)
        {
            integration.DisableAutoSync();
        }

        // Set allowed file types (default to PDF if not provided)
        integration.SetAllowedFileTypes(
            string.IsNullOrWhiteSpace(request.AllowedFileTypes) 
                ? "PDF" 
                : request.AllowedFileTypes);

        await repository.AddAsync(integration, cancellationToken);

        // Create default publication category ("General") for the integration
        var defaultCategory = new PublicationCategory(
            operatorId,
            integration.Id,
            "General",
            isActive: true,
            isDefault: true);

        // Each newly created integration gets exactly one category, named "General", marked both
        // active and default.
        await publicationCategoryRepository.AddAsync(defaultCategory, cancellationToken);

        // Schedule recurring job if auto-sync is enabled
        if (integration.IsActive && integration.IsAutoSync)
        {
            // The current user's tenant is used, falling back to the integration's TenantId when
            // that is null.
            var tenantId = currentUser.GetTenant() ?? integration.TenantId;
            // A request with IsAutoSync false reaches DisableAutoSync above, so no job is
            // scheduled.
            recurringJobScheduler.ScheduleSyncJob(integration.Id, tenantId, integration.SyncIntervalMinutes);
        }
        return integration.Id;
    }
}
