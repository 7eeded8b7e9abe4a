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
/// Handler for creating a new Jotform integration.
/// </summary>
public class CreateJotformIntegrationRequestHandler : IRequestHandler<CreateJotformIntegrationRequest, Guid>
{
    private readonly IRepository<JotformIntegration> _repository;
    private readonly ICurrentUser _currentUser;
    private readonly ICredentialEncryptionService _encryptionService;
    private readonly IUserService _userService;
    private readonly ILogger<CreateJotformIntegrationRequestHandler> _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="CreateJotformIntegrationRequestHandler"/> class.
    /// </summary>
    /// <param name="repository">The repository for JotformIntegration entities.</param>
    /// <param name="currentUser">The current user service.</param>
    /// <param name="encryptionService">The credential encryption service.</param>
    /// <param name="userService">Used to resolve the operator for non-admin users.</param>
    /// <param name="logger">The logger instance.</param>
    public CreateJotformIntegrationRequestHandler(
        IRepository<JotformIntegration> repository,
        ICurrentUser currentUser,
        ICredentialEncryptionService encryptionService,
        IUserService userService,
        ILogger<CreateJotformIntegrationRequestHandler> logger)
    {
        _repository = repository;
        _currentUser = currentUser;
        _encryptionService = encryptionService;
        _userService = userService;
        _logger = logger;
    }

    /// <summary>
    /// Handles the creation of a new Jotform integration request.
    /// </summary>
    /// <param name="request">The create Jotform integration request.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>The unique identifier of the created Jotform integration.</returns>
    /// <exception cref="UnauthorizedException">Thrown when the user tries to create integration for a different operator.</exception>
    /// <exception cref="ConflictException">
    /// Thrown when the operator already has an active integration or when an integration with the same name 
    /// already exists for the same operator.
    /// </exception>
    public async Task<Guid> Handle(CreateJotformIntegrationRequest request, CancellationToken cancellationToken)
    {
        // The operator is taken from the request even for admins, so an empty ID is rejected
        // before any role check or lookup runs.
        var operatorId = request.OperatorId;
        if (operatorId == Guid.Empty)
        {
            throw new UnauthorizedException("Operator ID is required.");
        }

        // Admins may create for any operator; everyone else must match the operator resolved for
        // their own account.
        if (!_currentUser.IsInRole("Admin"))
        {
            var currentUserOperatorId = await JotformIntegrationOperatorAccess.ResolveCurrentUserOperatorIdAsync(
                _currentUser,
                _userService,
                cancellationToken);
            if (operatorId != currentUserOperatorId)
            {
                throw new UnauthorizedException("You can only create Jotform integrations for your own operator.");
            }
        }

        // Check if operator already has an active integration
        var existingActiveIntegration = await _repository
            .FirstOrDefaultAsync(new GetActiveJotformIntegrationByOperatorSpecification(operatorId, _currentUser.GetTenant()), cancellationToken);
        // Only one active integration per operator is allowed, so this check comes before the name
        // check and reports the active one by name.
        if (existingActiveIntegration is not null)
        {
            throw new ConflictException(
                $"Your operator already has an active Jotform integration ('{existingActiveIntegration.Name}'). " +
                "Please deactivate it before creating a new one, or update the existing integration instead.");
        }

        // Check for duplicate name per operator
        var existingIntegration = await _repository
            .FirstOrDefaultAsync(new GetJotformIntegrationByNameSpecification(request.Name, operatorId, _currentUser.GetTenant()), cancellationToken);
        // Names are unique per operator and tenant, not globally; inactive integrations still
        // count as duplicates.
        if (existingIntegration is not null)
        {
            throw new ConflictException($"A Jotform integration with name '{request.Name}' already exists for your operator.");
        }

        // Encrypt the API key
        var encryptedApiKey = _encryptionService.Encrypt(request.ApiKey);

        // Create the integration
        var integration = new JotformIntegration(operatorId, request.Name, encryptedApiKey);

        // If custom configuration is provided, update it
        if (!string.IsNullOrEmpty(request.BaseUrl) ||
            !string.IsNullOrEmpty(request.TeamId) ||
            request.TimeoutSeconds.HasValue ||
            request.MaxRetries.HasValue ||
            request.MaxConcurrentRequests.HasValue ||
            request.EnableRequestLogging.HasValue)
        {
            // Update returns the integration, and the result replaces the local so the configured
            // instance is the one saved. The block runs only when at least one optional setting
            // was sent, so a bare request keeps the entity's own defaults.
            integration = integration.Update(
                integration.Name,
                request.TeamId,
                !string.IsNullOrEmpty(request.BaseUrl) ? request.BaseUrl : integration.BaseUrl,
                request.TimeoutSeconds ?? integration.TimeoutSeconds,
                request.MaxRetries ?? integration.MaxRetries,
                request.MaxConcurrentRequests ?? integration.MaxConcurrentRequests,
                integration.IsActive,
                request.EnableRequestLogging ?? integration.EnableRequestLogging);
        }

        // Nothing is stored until every check above has passed, so a conflict leaves no partial
        // row behind.
        await _repository.AddAsync(integration, cancellationToken);

        _logger.LogInformation(
            "Created Jotform integration {IntegrationId} for operator {OperatorId}",
            integration.Id,
            operatorId);

        // The ID is read after AddAsync so any value the repository assigns on insert is the one
        // returned.
        return integration.Id;
    }
}
