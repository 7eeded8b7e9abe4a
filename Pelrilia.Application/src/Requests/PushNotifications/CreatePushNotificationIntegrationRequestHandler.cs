/*
 * Creates a push notification integration for one operator within the current tenant and returns
 * its new Id. The operator is settled first, from the request and the caller's role. It is then
 * used with the provider and tenant to refuse a duplicate. Only after that is the entity built,
 * given its provider settings and added to the repository. Non-admins are held to their own
 * operator through PushNotificationOperatorAccess, the same helper the read and update handlers
 * use.
 */
using FluentValidation;
using MediatR;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Identity.Users;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.PushNotifications;

public class CreatePushNotificationIntegrationRequestHandler : IRequestHandler<CreatePushNotificationIntegrationRequest, Guid>
{
    private readonly IRepository<PushNotificationIntegration> _repository;
    private readonly ICurrentUser _currentUser;
    private readonly ICredentialEncryptionService _encryptionService;
    private readonly IUserService _userService;
    private readonly ILogger<CreatePushNotificationIntegrationRequestHandler> _logger;

    public CreatePushNotificationIntegrationRequestHandler(
        IRepository<PushNotificationIntegration> repository,
        ICurrentUser currentUser,
        ICredentialEncryptionService encryptionService,
        IUserService userService,
        ILogger<CreatePushNotificationIntegrationRequestHandler> logger)
    {
        _repository = repository;
        _currentUser = currentUser;
        _encryptionService = encryptionService;
        _userService = userService;
        _logger = logger;
    }

    public async Task<Guid> Handle(CreatePushNotificationIntegrationRequest request, CancellationToken cancellationToken)
    {
        Guid operatorId;

        // Admins may name any operator. Anyone else may only name the operator resolved for them,
        // so a mismatched id raises UnauthorizedException before any lookup.
        if (request.OperatorId.HasValue)
        {
            if (_currentUser.IsInRole("Admin"))
            {
                operatorId = request.OperatorId.Value;
            }
            else
            {
                var userOperatorId = await PushNotificationOperatorAccess.ResolveCurrentUserOperatorIdAsync(_currentUser, _userService, cancellationToken);

                if (request.OperatorId.Value != userOperatorId)
                {
                    throw new UnauthorizedException("You can only create push notification integrations for your own operator.");
                }

                operatorId = request.OperatorId.Value;
            }
        }
        else
        {
            // With no operator in the request, the caller's own operator is used whatever the
            // role, so an admin without an associated operator also gets UnauthorizedException
            // here.
            operatorId = await PushNotificationOperatorAccess.ResolveCurrentUserOperatorIdAsync(_currentUser, _userService, cancellationToken);
        }

        // The duplicate check needs the resolved operator, which is why it runs after the branch
        // above. One integration is allowed per operator, provider and tenant, and a second
        // attempt raises ConflictException.
        var existingSpec = new GetPushNotificationIntegrationByOperatorAndProviderSpecification(
            operatorId,
            request.Provider,
            _currentUser.GetTenant());
        var existingIntegration = await _repository.FirstOrDefaultAsync(existingSpec, cancellationToken);

        if (existingIntegration is not null)
        {
            throw new ConflictException(
                $"A {request.Provider} integration already exists for your operator. " +
                $"Please update the existing integration instead.");
        }

        var integration = new PushNotificationIntegration(operatorId, request.Provider);

        // The comparison is exact and case-sensitive, so any other provider string, "fcm"
        // included, creates the integration without provider settings.
        if (request.Provider == "FCM")
        {
            // Only the service account JSON is encrypted before it reaches the entity; null or
            // empty input is passed on as null instead of being encrypted.
            var encryptedJson = !string.IsNullOrEmpty(request.FcmServiceAccountJson)
                ? _encryptionService.Encrypt(request.FcmServiceAccountJson)
                : null;

            integration.UpdateFcmConfig(
                request.FcmServerKey,
                request.FcmSenderId,
                request.FcmProjectId,
                encryptedJson);
        }

        await _repository.AddAsync(integration, cancellationToken);

        _logger.LogInformation("Created {Provider} push notification integration for operator {OperatorId}",
            request.Provider, operatorId);

        return integration.Id;
    }
}
