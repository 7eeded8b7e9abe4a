using MediatR;
using Microsoft.Extensions.Logging;
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Common.Specification;
using Pelrilia.Application.Identity.Users;
using Pelrilia.Core.Domain.Schema;

namespace Pelrilia.Application.Requests.JotformIntegrations;

/// <summary>
/// Handler for updating the API key of a Jotform integration.
/// </summary>
public class UpdateJotformIntegrationApiKeyRequestHandler : IRequestHandler<UpdateJotformIntegrationApiKeyRequest, Guid>
{
    private readonly IRepository<JotformIntegration> _repository;
    private readonly ICurrentUser _currentUser;
    private readonly ICredentialEncryptionService _encryptionService;
    private readonly IUserService _userService;
    private readonly ILogger<UpdateJotformIntegrationApiKeyRequestHandler> _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="UpdateJotformIntegrationApiKeyRequestHandler"/> class.
    /// </summary>
    /// <param name="repository">The repository for JotformIntegration entities.</param>
    /// <param name="currentUser">The current user service.</param>
    /// <param name="encryptionService">The credential encryption service.</param>
    /// <param name="userService">Used to resolve the operator for non-admin users.</param>
    /// <param name="logger">The logger instance.</param>
    public UpdateJotformIntegrationApiKeyRequestHandler(
        IRepository<JotformIntegration> repository,
        ICurrentUser currentUser,
        ICredentialEncryptionService encryptionService,
        IUserService userService,
        ILogger<UpdateJotformIntegrationApiKeyRequestHandler> logger)
    {
        _repository = repository;
        _currentUser = currentUser;
        _encryptionService = encryptionService;
        _userService = userService;
        _logger = logger;
    }

    /// <summary>
    /// Handles the update of a Jotform integration API key request.
    /// </summary>
    /// <param name="request">The update Jotform integration API key request.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>The unique identifier of the updated Jotform integration.</returns>
    /// <exception cref="UnauthorizedException">Thrown when the user tries to update integration for a different operator.</exception>
    /// <exception cref="NotFoundException">Thrown when the Jotform integration with the specified ID is not found.</exception>
    public async Task<Guid> Handle(UpdateJotformIntegrationApiKeyRequest request, CancellationToken cancellationToken)
    {
        // The tenant-scoped lookup means a matching ID in another tenant yields not found.
        var getByIdSpec = new GetJotformIntegrationByIdSpecification(request.Id, _currentUser.GetTenant());
        var integration = await _repository
            .FirstOrDefaultAsync(getByIdSpec, cancellationToken);

        if (integration is null)
        {
            throw new NotFoundException("Jotform integration not found.");
        }

        // Non-admins must own the integration's operator; admins skip this check entirely.
        if (!_currentUser.IsInRole("Admin"))
        {
            var currentUserOperatorId = await JotformIntegrationOperatorAccess.ResolveCurrentUserOperatorIdAsync(
                _currentUser,
                _userService,
                cancellationToken);
            JotformIntegrationOperatorAccess.EnsureNonAdminOwnsIntegration(
                _currentUser,
                currentUserOperatorId,
                integration);
        }

        // The key is always replaced here, with no empty check, unlike the general update which
        // skips empty keys.
        var encryptedApiKey = _encryptionService.Encrypt(request.ApiKey);
        integration.UpdateApiKey(encryptedApiKey);
        // The plain key is never stored; only the encrypted form reaches the repository.
        await _repository.UpdateAsync(integration, cancellationToken);

        _logger.LogInformation("Updated API key for Jotform integration {IntegrationId}", integration.Id);

        return integration.Id;
    }
}
