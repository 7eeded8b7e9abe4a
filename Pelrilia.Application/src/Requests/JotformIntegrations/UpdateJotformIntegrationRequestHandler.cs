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
/// Handler for updating an existing Jotform integration.
/// </summary>
public class UpdateJotformIntegrationRequestHandler : IRequestHandler<UpdateJotformIntegrationRequest, Guid>
{
    private readonly IRepository<JotformIntegration> _repository;
    private readonly ICurrentUser _currentUser;
    private readonly ICredentialEncryptionService _encryptionService;
    private readonly IUserService _userService;
    private readonly ILogger<UpdateJotformIntegrationRequestHandler> _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="UpdateJotformIntegrationRequestHandler"/> class.
    /// </summary>
    /// <param name="repository">The repository for JotformIntegration entities.</param>
    /// <param name="currentUser">The current user service.</param>
    /// <param name="encryptionService">The credential encryption service.</param>
    /// <param name="userService">Used to resolve the operator for non-admin users.</param>
    /// <param name="logger">The logger instance.</param>
    public UpdateJotformIntegrationRequestHandler(
        IRepository<JotformIntegration> repository,
        ICurrentUser currentUser,
        ICredentialEncryptionService encryptionService,
        IUserService userService,
        ILogger<UpdateJotformIntegrationRequestHandler> logger)
    {
        _repository = repository;
        _currentUser = currentUser;
        _encryptionService = encryptionService;
        _userService = userService;
        _logger = logger;
    }

    /// <summary>
    /// Handles the update of a Jotform integration request.
    /// </summary>
    /// <param name="request">The update Jotform integration request.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>The unique identifier of the updated Jotform integration.</returns>
    /// <exception cref="UnauthorizedException">Thrown when the user tries to update integration for a different operator.</exception>
    /// <exception cref="NotFoundException">Thrown when the Jotform integration with the specified ID is not found.</exception>
    public async Task<Guid> Handle(UpdateJotformIntegrationRequest request, CancellationToken cancellationToken)
    {
        // The lookup is scoped to the caller's tenant, so an integration in another tenant reports
        // not found rather than unauthorized.
        var getByIdSpec = new GetJotformIntegrationByIdSpecification(request.Id, _currentUser.GetTenant());
        var integration = await _repository
            .FirstOrDefaultAsync(getByIdSpec, cancellationToken);

        if (integration is null)
        {
            throw new NotFoundException("Jotform integration not found.");
        }

        // Ownership is checked only after the integration is loaded, because its operator is what
        // the caller is compared against.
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

        // Check for duplicate name within the same operator (scoped query)
        if (!string.IsNullOrEmpty(request.Name) && integration.Name != request.Name)
        {
            var existingIntegration = await _repository
                .FirstOrDefaultAsync(new GetJotformIntegrationByNameSpecification(request.Name, integration.OperatorId, _currentUser.GetTenant()), cancellationToken);

            // The ID comparison keeps the integration's own record from counting as a duplicate of
            // itself.
            if (existingIntegration is not null && existingIntegration.Id != request.Id)
            {
                throw new ConflictException($"A Jotform integration with name '{request.Name}' already exists for your operator.");
            }
        }

        // Update the integration configuration
        string? encryptedApiKey = null;

        // An empty or missing key leaves the stored key untouched; only a non-empty value replaces
        // it.
        if (!string.IsNullOrEmpty(request.ApiKey))
        {
            encryptedApiKey = _encryptionService.Encrypt(request.ApiKey);
            integration.UpdateApiKey(encryptedApiKey);
        }

        // TeamId and IsActive are passed straight through, so omitting TeamId clears it and
        // omitting IsActive sets false. Other optional fields fall back to the current values when
        // absent.
        integration.Update(
            !string.IsNullOrEmpty(request.Name) ? request.Name : integration.Name,
            request.TeamId,
            !string.IsNullOrEmpty(request.BaseUrl) ? request.BaseUrl : integration.BaseUrl,
            request.TimeoutSeconds ?? integration.TimeoutSeconds,
            request.MaxRetries ?? integration.MaxRetries,
            request.MaxConcurrentRequests ?? integration.MaxConcurrentRequests,
            request.IsActive,
            request.EnableRequestLogging ?? integration.EnableRequestLogging);

        // The key change and the settings change are saved together in this single update.
        await _repository.UpdateAsync(integration, cancellationToken);

        _logger.LogInformation("Updated Jotform integration {IntegrationId}", integration.Id);

        return integration.Id;
    }
}
