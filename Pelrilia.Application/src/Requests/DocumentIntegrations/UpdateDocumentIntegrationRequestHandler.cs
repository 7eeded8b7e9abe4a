/*
 * Applies a partial update to an existing integration. Each field falls back to its current value
 * under its own rule: empty strings, non-positive intervals, a null auto-sync flag or null
 * provider fields all keep what is stored. A renamed integration is checked for a name clash
 * within its operator and tenant. After saving, the recurring sync job is scheduled or unscheduled
 * to match the integration's final active and auto-sync state.
 */
using MediatR;
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Identity.Users;
using Pelrilia.Core.Domain.Schema;

namespace Pelrilia.Application.Requests.DocumentIntegrations;

/// <summary>
/// Update an existing document integration.
/// </summary>
public class UpdateDocumentIntegrationRequestHandler(
    IRepository<DocumentIntegration> repository,
    ICurrentUser currentUser,
    ICredentialEncryptionService encryptionService,
    IUserService userService,
    IRecurringJobScheduler recurringJobScheduler)
    : IRequestHandler<UpdateDocumentIntegrationRequest, Guid>
{
    public async Task<Guid> Handle(UpdateDocumentIntegrationRequest request, CancellationToken cancellationToken)
    {
        // The lookup is tenant-scoped, so integrations of other tenants come back as not found.
        var spec = new GetDocumentIntegrationByIdSpecification(request.Id, currentUser.GetTenant());
        var integration = await repository.FirstOrDefaultAsync(spec, cancellationToken);

        if (integration is null)
        {
            throw new NotFoundException("Integration not found.");
        }

        // Non-admin users can only update integrations belonging to their own operator
        if (!currentUser.IsInRole("Admin"))
        {
            var operatorId = await DocumentIntegrationOperatorAccess.ResolveCurrentUserOperatorIdAsync(currentUser, userService, cancellationToken);
            DocumentIntegrationOperatorAccess.EnsureNonAdminOwnsIntegration(currentUser, operatorId, integration);
        }

        // Check if name is being changed and if it conflicts with existing integration
        if (!string.IsNullOrEmpty(request.Name) && integration.Name != request.Name)
        {
            // Uniqueness is checked against the integration's stored OperatorId, not any value
            // from the request.
            var nameSpec = new GetDocumentIntegrationByNameSpecification(request.Name, integration.OperatorId, currentUser.GetTenant());
            var existing = await repository.FirstOrDefaultAsync(nameSpec, cancellationToken);
            // Excluding the integration's own Id keeps a match on itself from counting as a
            // conflict.
            if (existing is not null && existing.Id != request.Id)
            {
                throw new ConflictException($"An integration with name '{request.Name}' already exists for your operator.");
            }
        }

        // Update integration details
        integration.Update(
            !string.IsNullOrEmpty(request.Name) ? request.Name : integration.Name,
            !string.IsNullOrEmpty(request.BaseUrl) ? request.BaseUrl : integration.BaseUrl,
            request.SyncIntervalMinutes > 0 ? request.SyncIntervalMinutes : integration.SyncIntervalMinutes,
            request.IsActive,
            request.IsAutoSync ?? integration.IsAutoSync);

        // Update credentials if provided
        if (!string.IsNullOrEmpty(request.Username) || !string.IsNullOrEmpty(request.Password))
        {
            // Sending only a username keeps the current encrypted password. For example, Username
            // "x" with an empty Password calls UpdateCredentials("x", stored password).
            var encryptedPassword = !string.IsNullOrEmpty(request.Password)
                ? encryptionService.Encrypt(request.Password)
                : integration.EncryptedPassword;

            integration.UpdateCredentials(
                request.Username,
                encryptedPassword);
        }

        // Update provider-specific fields if provided
        if (!string.IsNullOrEmpty(request.ApiKey))
        {
            integration.SetApiKey(request.ApiKey);
        }

        // ProjectId and BaseFolder are tested against null rather than emptiness, so an empty
        // string is applied. The ApiKey check above ignores empty values instead.
        if (request.ProjectId != null)
        {
            integration.SetProjectId(request.ProjectId);
        }

        if (request.BaseFolder != null)
        {
            integration.SetBaseFolder(request.BaseFolder);
        }

        // AllowedFileTypes can be set to empty string to clear it
        integration.SetAllowedFileTypes(request.AllowedFileTypes);

        // The scheduling decision below reads the entity after all updates have been applied and
        // saved.
        await repository.UpdateAsync(integration, cancellationToken);

        // Update recurring job based on integration status and auto-sync setting
        if (integration.IsActive && integration.IsAutoSync)
        {
            // The integration's TenantId is used here, whereas creation prefers the current user's
            // tenant.
            recurringJobScheduler.ScheduleSyncJob(integration.Id, integration.TenantId, integration.SyncIntervalMinutes);
        }
        else
        {
            // If the integration ends up inactive or has auto-sync off, any recurring job is
            // removed.
            recurringJobScheduler.UnscheduleSyncJob(integration.Id);
        }

        return integration.Id;
    }
}
