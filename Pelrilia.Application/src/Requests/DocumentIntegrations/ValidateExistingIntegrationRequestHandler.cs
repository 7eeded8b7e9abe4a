/*
 * Re-checks the connection of a stored document integration. The lookup passes the caller's tenant
 * into the specification, and a null result is reported as NOT_FOUND. Non-admin callers must
 * resolve to an operator that owns the integration; an UnauthorizedException from those two
 * helpers becomes an UNAUTHORIZED result. The adapter factory builds an adapter from the stored
 * entity, and its connection check result is returned unchanged. Every outcome is reported as a
 * result code instead of an exception, including unreadable stored credentials and a catch-all
 * VALIDATION_ERROR.
 */
using System;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using Microsoft.Extensions.Logging;
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Identity.Users;
using Pelrilia.Core.Domain.Schema;

namespace Pelrilia.Application.Requests.DocumentIntegrations;

/// <summary>
/// Handler for ValidateExistingIntegrationRequest.
/// Validates an existing DocumentIntegration configuration.
/// </summary>
public class ValidateExistingIntegrationRequestHandler(
    IReadRepository<DocumentIntegration> repository,
    IDocumentSourceAdapterFactory adapterFactory,
    ICurrentUser currentUser,
    IUserService userService,
    ILogger<ValidateExistingIntegrationRequestHandler> logger) : IRequestHandler<ValidateExistingIntegrationRequest, ConnectionValidationResult>
{
    public async Task<ConnectionValidationResult> Handle(ValidateExistingIntegrationRequest request, CancellationToken cancellationToken)
    {
        try
        {
            logger.LogInformation("Validating existing integration {IntegrationId}", request.IntegrationId);

            // Get integration with tenant context
            var spec = new GetDocumentIntegrationByIdSpecification(request.IntegrationId, currentUser.GetTenant());
            // A missing integration returns a failure result instead of throwing, unlike the link
            // activation handler, which raises NotFoundException.
            var integration = await repository.FirstOrDefaultAsync(spec, cancellationToken);

            if (integration == null)
            {
                logger.LogWarning("Integration {IntegrationId} not found", request.IntegrationId);
                return ConnectionValidationResult.Failure("Integration not found", "NOT_FOUND");
            }

            // Operators (non-admin users) are restricted to validating their own integrations.
            // Admins can validate any integration within their tenant.
            if (!currentUser.IsInRole("Admin"))
            {
                try
                {
                    // Operator resolution and the ownership check share one try, so an
                    // UnauthorizedException from either step yields UNAUTHORIZED. Any other
                    // exception from the user service escapes to the outer catch and becomes
                    // VALIDATION_ERROR.
                    var operatorId = await DocumentIntegrationOperatorAccess.ResolveCurrentUserOperatorIdAsync(
                        currentUser, userService, cancellationToken);

                    DocumentIntegrationOperatorAccess.EnsureNonAdminOwnsIntegration(currentUser, operatorId, integration);
                }
                catch (UnauthorizedException)
                {
                    logger.LogWarning("User attempted to validate integration {IntegrationId} belonging to another operator", request.IntegrationId);
                    return ConnectionValidationResult.Failure("You do not have permission to validate this integration", "UNAUTHORIZED");
                }
            }

            // Create adapter and validate
            try
            {
                // Adapter creation sits inside the inner try, so a CryptographicException raised
                // by CreateAdapter or by the connection check can reach the decryption filter
                // below.
                var adapter = adapterFactory.CreateAdapter(integration);
                var result = await adapter.ValidateConnectionAsync(cancellationToken);

                if (result.IsValid)
                {
                    logger.LogInformation("Integration {IntegrationId} validated successfully", request.IntegrationId);
                }
                else
                {
                    logger.LogWarning("Integration {IntegrationId} validation failed: {Error}", request.IntegrationId, result.ErrorMessage);
                }

                return result;
            }
            catch (CryptographicException cryptoEx)
                when (cryptoEx.Message.Contains("cannot be decrypted") ||
                      cryptoEx.Message.Contains("protection provider") ||
                      cryptoEx.Message.Contains("Base-64 string"))
            {
                logger.LogWarning(
                    "Integration {IntegrationId} has invalid encrypted credentials (key mismatch): {Error}",
                    request.IntegrationId,
                    cryptoEx.Message);
                return ConnectionValidationResult.Failure(
                    "The stored credentials cannot be decrypted. This usually happens when the encryption key has changed. Please update the integration credentials.",
                    "CREDENTIALS_DECRYPTION_FAILED");
            }
        }
        catch (Exception ex)
        {
            // Cancellation also lands here, so a cancelled request returns a VALIDATION_ERROR
            // result instead of propagating the exception.
            logger.LogError(ex, "Unexpected error validating integration {IntegrationId}", request.IntegrationId);
            return ConnectionValidationResult.Failure($"Validation failed: {ex.Message}", "VALIDATION_ERROR");
        }
    }
}
