/*
 * Replaces an existing integration's credentials after the tenant lookup and, for non-admins, the
 * operator-ownership check. A new password is encrypted only when one is supplied; otherwise null
 * is passed to UpdateCredentials together with the request username. The API key and refresh token
 * change only when non-empty, so leaving them out keeps the stored values.
 */
using MediatR;
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Identity.Users;
using Pelrilia.Core.Domain.Schema;

namespace Pelrilia.Application.Requests.DocumentIntegrations;

/// <summary>
/// Update credentials for a document integration.
/// </summary>
public class UpdateDocumentIntegrationCredentialsRequestHandler(
    IRepository<DocumentIntegration> repository,
    ICurrentUser currentUser,
    ICredentialEncryptionService encryptionService,
    IUserService userService)
    : IRequestHandler<UpdateDocumentIntegrationCredentialsRequest, Guid>
{
    public async Task<Guid> Handle(UpdateDocumentIntegrationCredentialsRequest request, CancellationToken cancellationToken)
    {
        var spec = new GetDocumentIntegrationByIdSpecification(request.Id, currentUser.GetTenant());
        var integration = await repository.FirstOrDefaultAsync(spec, cancellationToken);

        // A tenant-scoped miss surfaces as NotFoundException before any ownership check.
        if (integration is null)
        {
            throw new NotFoundException("Integration not found.");
        }

        // Non-admin users can only update credentials for integrations belonging to their own operator
        if (!currentUser.IsInRole("Admin"))
        {
            var operatorId = await DocumentIntegrationOperatorAccess.ResolveCurrentUserOperatorIdAsync(currentUser, userService, cancellationToken);
            // Admins bypass this. Others must own the integration through their operator.
            DocumentIntegrationOperatorAccess.EnsureNonAdminOwnsIntegration(currentUser, operatorId, integration);
        }

        // Encrypt password if provided
        var encryptedPassword = !string.IsNullOrEmpty(request.Password)
            ? encryptionService.Encrypt(request.Password)
            : null;

        // Update credentials
        integration.UpdateCredentials(request.Username, encryptedPassword);

        // Update API key if provided
        if (!string.IsNullOrEmpty(request.ApiKey))
        {
            integration.SetApiKey(request.ApiKey);
        }

        // Update refresh token if provided
        if (!string.IsNullOrEmpty(request.RefreshToken))
        {
            // TokenExpiry is applied only together with a refresh token. An expiry sent without a
            // token is ignored.
            integration.SetRefreshToken(request.RefreshToken, request.TokenExpiry);
        }

        // Returns the same Id that was requested once the update is saved.
        await repository.UpdateAsync(integration, cancellationToken);
        return integration.Id;
    }
}
