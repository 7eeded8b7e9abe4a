using MediatR;
using Microsoft.Extensions.Logging;
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Common.Specification;
using Pelrilia.Application.Dto;
using Pelrilia.Application.Identity.Users;
using Pelrilia.Core.Domain.Schema;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.JotformIntegrations;

/// <summary>
/// Handler for synchronizing forms from a specific operator's Jotform account.
/// </summary>
public class SyncJotformFormsRequestHandler : IRequestHandler<SyncJotformFormsRequest, JotformSyncResponseDto>
{
    private readonly IJotformService _jotformService;
    private readonly IReadRepository<JotformIntegration> _integrationRepository;
    private readonly IReadRepository<Operator> _operatorRepository;
    private readonly ICurrentUser _currentUser;
    private readonly ICredentialEncryptionService _encryptionService;
    private readonly IUserService _userService;
    private readonly ILogger<SyncJotformFormsRequestHandler> _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="SyncJotformFormsRequestHandler"/> class.
    /// </summary>
    /// <param name="jotformService">The Jotform service for API operations.</param>
    /// <param name="integrationRepository">Repository used to load the operator's active Jotform integration.</param>
    /// <param name="operatorRepository">Repository used to load operator metadata.</param>
    /// <param name="currentUser">The current authenticated user's service.</param>
    /// <param name="encryptionService">The credential encryption service.</param>
    /// <param name="userService">Used to resolve the operator for non-admin users.</param>
    /// <param name="logger">The logger instance.</param>
    public SyncJotformFormsRequestHandler(
        IJotformService jotformService,
        IReadRepository<JotformIntegration> integrationRepository,
        IReadRepository<Operator> operatorRepository,
        ICurrentUser currentUser,
        ICredentialEncryptionService encryptionService,
        IUserService userService,
        ILogger<SyncJotformFormsRequestHandler> logger)
    {
        _jotformService = jotformService;
        _integrationRepository = integrationRepository;
        _operatorRepository = operatorRepository;
        _currentUser = currentUser;
        _encryptionService = encryptionService;
        _userService = userService;
        _logger = logger;
    }

    /// <summary>
    /// Handles the sync Jotform forms request.
    /// </summary>
    /// <param name="request">The sync Jotform forms request.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>JotformSyncResponseDto containing sync details and hourly limit quota.</returns>
    /// <exception cref="NotFoundException">Thrown when no active integration is found for the operator.</exception>
    /// <exception cref="UnauthorizedException">Thrown when the user's operator does not match the request operator.</exception>
    public async Task<JotformSyncResponseDto> Handle(SyncJotformFormsRequest request, CancellationToken cancellationToken)
    {
        // The operator comes from the request, so a non-admin must match their own before any data
        // is read.
        if (!_currentUser.IsInRole("Admin"))
        {
            var currentUserOperatorId = await JotformIntegrationOperatorAccess.ResolveCurrentUserOperatorIdAsync(
                _currentUser,
                _userService,
                cancellationToken);
            if (request.OperatorId != currentUserOperatorId)
            {
                throw new UnauthorizedException("You can only sync Jotform forms for your own operator.");
            }
        }

        // Find active Jotform integration for this operator
        var integration = await _integrationRepository.FirstOrDefaultAsync(
            new GetActiveJotformIntegrationByOperatorSpecification(request.OperatorId, _currentUser.GetTenant()),
            cancellationToken);

        // Only the active integration is used; an operator with only inactive ones gets not found
        // rather than a failed sync result.
        if (integration is null)
        {
            throw new NotFoundException($"No active Jotform integration found for operator {request.OperatorId}.");
        }

        // Get operator details for inclusion in metadata
        var operatorEntity = await _operatorRepository.GetByIdAsync(request.OperatorId, cancellationToken);
        // A missing operator record leaves the name null rather than stopping the sync.
        var operatorName = operatorEntity?.Name;

        // Errors from decryption and the remote call are caught and returned as a failed result;
        // the lookup and access errors above still throw.
        try
        {
            _logger.LogInformation(
                "Starting manual sync for operator {OperatorId} (Integration: {IntegrationName})",
                request.OperatorId,
                integration.Name);

            // Decrypt API key
            var decryptedApiKey = _encryptionService.Decrypt(integration.EncryptedApiKey);

            // Invoke JotformService API sync logic
            var teamId = string.IsNullOrWhiteSpace(integration.TeamId) ? null : integration.TeamId.Trim();
            // A blank or whitespace team ID is sent as null, and any other value is trimmed first.
            var (formsSynced, limitLeft) = await _jotformService.SyncFormsFromApiAsync(
                request.OperatorId,
                decryptedApiKey,
                integration.BaseUrl,
                teamId,
                cancellationToken);

            _logger.LogInformation(
                "Successfully synced {Count} forms for operator {OperatorId} (Integration: {IntegrationName}). API limit left: {LimitLeft}",
                formsSynced,
                request.OperatorId,
                integration.Name,
                limitLeft);

            return new JotformSyncResponseDto
            {
                OperatorId = request.OperatorId,
                OperatorName = operatorName,
                IntegrationId = integration.Id,
                IntegrationName = integration.Name,
                FormsSynced = formsSynced,
                LimitLeft = limitLeft,
                SyncCompletedAt = DateTime.UtcNow,
                Success = true
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Error syncing forms for operator {OperatorId} (Integration: {IntegrationName})",
                request.OperatorId,
                integration.Name);

            // LimitLeft of -1 marks that no quota figure was obtained, and the exception message
            // is returned to the caller.
            return new JotformSyncResponseDto
            {
                OperatorId = request.OperatorId,
                OperatorName = operatorName,
                IntegrationId = integration.Id,
                IntegrationName = integration.Name,
                FormsSynced = 0,
                LimitLeft = -1,
                SyncCompletedAt = DateTime.UtcNow,
                Success = false,
                ErrorMessage = ex.Message
            };
        }
    }
}
