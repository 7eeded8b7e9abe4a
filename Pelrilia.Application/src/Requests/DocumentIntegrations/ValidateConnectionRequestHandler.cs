/*
 * Tests credentials against an external document provider without saving an integration. The
 * handler normalizes the username and password, asks the validation factory for a
 * provider-specific adapter, awaits its connection check, logs the outcome and returns that result
 * unchanged. Errors become failure results instead of exceptions. An ArgumentException whose
 * message mentions an unsupported provider becomes UNSUPPORTED_PROVIDER, and anything else becomes
 * VALIDATION_ERROR.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using Microsoft.Extensions.Logging;
using Pelrilia.Application.Common.Interfaces;

namespace Pelrilia.Application.Requests.DocumentIntegrations;

/// <summary>
/// Handler for ValidateConnectionRequest.
/// Validates connection to an external provider without persisting an integration.
/// </summary>
public class ValidateConnectionRequestHandler(
    IDocumentSourceValidationFactory validationFactory,
    ILogger<ValidateConnectionRequestHandler> logger) : IRequestHandler<ValidateConnectionRequest, ConnectionValidationResult>
{
    public async Task<ConnectionValidationResult> Handle(ValidateConnectionRequest request, CancellationToken cancellationToken)
    {
        try
        {
            logger.LogInformation("Validating connection to {Provider}", request.Provider);

            // ClickHelp uses API Key — empty Username and Password are replaced by placeholders.
            var isApiKeyProvider = request.Provider.Equals("ClickHelp", StringComparison.OrdinalIgnoreCase);
            // For ClickHelp, a null or empty username becomes "api-user" and a null or empty
            // password becomes "n/a". For every other provider, null becomes an empty string, so
            // the factory never receives null for these two values. For example, provider
            // "clickhelp" with Username "" passes "api-user", because the comparison ignores case.
            var username = isApiKeyProvider && string.IsNullOrEmpty(request.Username)
                ? "api-user"
                : request.Username ?? string.Empty;
            var password = isApiKeyProvider && string.IsNullOrEmpty(request.Password)
                ? "n/a"
                : request.Password ?? string.Empty;

            var validationAdapter = validationFactory.CreateValidationAdapter(
                request.Provider,
                request.BaseUrl,
                username,
                password,
                request.ApiKey);

            var result = await validationAdapter.ValidateConnectionAsync(cancellationToken);

            if (result.IsValid)
            {
                logger.LogInformation("Connection to {Provider} validated successfully", request.Provider);
            }
            else
            {
                logger.LogWarning("Connection to {Provider} validation failed: {Error}", request.Provider, result.ErrorMessage);
            }

            return result;
        }
        catch (ArgumentException ex) when (ex.Message.Contains("Unsupported provider"))
        {
            logger.LogError(ex, "Unsupported provider: {Provider}", request.Provider);
            return ConnectionValidationResult.Failure(
                $"Unsupported provider: {request.Provider}. Supported providers are: ClickHelp, SharePoint, GoogleDrive",
                "UNSUPPORTED_PROVIDER");
        }
        catch (Exception ex)
        {
            // This catch also receives an OperationCanceledException, so a cancelled check is
            // returned as VALIDATION_ERROR carrying the exception message rather than rethrown.
            logger.LogError(ex, "Unexpected error validating connection to {Provider}", request.Provider);
            return ConnectionValidationResult.Failure($"Validation failed: {ex.Message}", "VALIDATION_ERROR");
        }
    }
}
