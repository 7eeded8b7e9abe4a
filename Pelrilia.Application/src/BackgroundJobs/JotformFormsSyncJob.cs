/*
 * Pulls Jotform forms from the API into storage for each operator that has an active Jotform
 * integration, through two entry points that share the same loop shape. SyncFormsAsync syncs every
 * listed integration and tallies successes and failures. SyncStaleFormsAsync first asks the form
 * repository whether the operator has forms older than a fixed cutoff, and calls the API only for
 * those operators. In both, each integration's encrypted API key is decrypted and its team ID
 * normalized before IJotformService is called, and a failure for one integration is logged without
 * stopping the others. Only a failure outside the loop, such as listing the integrations, is
 * rethrown to the caller.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Requests.Forms;
using Pelrilia.Application.Requests.JotformIntegrations;
using Pelrilia.Core.Domain.Schema;

namespace Pelrilia.Application.BackgroundJobs;

/// <summary>
/// Hangfire job that syncs Jotform forms for all operators/tenants.
/// </summary>
public class JotformFormsSyncJob
{
    private readonly IJotformService _jotformService;
    private readonly IRepository<JotformForm> _formRepository;
    private readonly IReadRepository<JotformIntegration> _integrationRepository;
    private readonly ICredentialEncryptionService _encryptionService;
    private readonly ILogger<JotformFormsSyncJob> _logger;
    /// <summary>
    /// Age threshold in minutes; SyncStaleFormsAsync subtracts it from the current UTC time to get
    /// the cutoff.
    /// </summary>
    private const int StaleCutoffMinutes = 15; // Forms not synced in the last 15 minutes are considered stale

    public JotformFormsSyncJob(
        IJotformService jotformService,
        IRepository<JotformForm> formRepository,
        IReadRepository<JotformIntegration> integrationRepository,
        ICredentialEncryptionService encryptionService,
        ILogger<JotformFormsSyncJob> logger)
    {
        _jotformService = jotformService;
        _formRepository = formRepository;
        _integrationRepository = integrationRepository;
        _encryptionService = encryptionService;
        _logger = logger;
    }

    /// <summary>
    /// Syncs Jotform forms for all active integrations.
    /// </summary>
    public async Task SyncFormsAsync(CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Starting Jotform forms sync job for all operators");

        try
        {
            // Get all active Jotform integrations
            var activeIntegrations = await _integrationRepository
                .ListAsync(new GetAllActiveJotformIntegrationsSpecification(), cancellationToken);

            // With no integrations there is nothing to sync, so the job returns normally rather
            // than failing.
            if (activeIntegrations.Count == 0)
            {
                _logger.LogInformation("No active Jotform integrations found. Skipping sync.");
                return;
            }

            _logger.LogInformation("Found {Count} active Jotform integrations. Syncing forms for each operator...", activeIntegrations.Count);

            // totalSynced sums the form counts reported by the API calls, while successCount and
            // failureCount count integrations, not forms.
            int totalSynced = 0;
            int successCount = 0;
            int failureCount = 0;

            foreach (var integration in activeIntegrations)
            {
                try
                {
                    // Decryption runs inside the per-integration try, so a key that fails to
                    // decrypt counts as a failure for this integration only.
                    var apiKey = _encryptionService.Decrypt(integration.EncryptedApiKey);
                    // Null, empty or whitespace-only team IDs become null and others are trimmed,
                    // so "  abc " is sent as "abc".
                    var teamId = string.IsNullOrWhiteSpace(integration.TeamId) ? null : integration.TeamId.Trim();
                    var (formsCount, apiLimitLeft) = await _jotformService.SyncFormsFromApiAsync(
                        integration.OperatorId,
                        apiKey,
                        integration.BaseUrl,
                        teamId,
                        cancellationToken);
                    
                    totalSynced += formsCount;
                    successCount++;
                    
                    _logger.LogInformation(
                        "Synced {Count} forms for operator {OperatorId} (Integration: {IntegrationName}). API limit left: {LimitLeft}",
                        formsCount,
                        integration.OperatorId,
                        integration.Name,
                        apiLimitLeft);
                }
                catch (Exception ex)
                {
                    // Catching every exception here keeps one operator's error from aborting the
                    // rest; a cancellation thrown during this integration's sync is also caught
                    // and counted as a failure, and the loop moves on.
                    failureCount++;
                    _logger.LogError(ex,
                        "Error syncing forms for operator {OperatorId} (Integration: {IntegrationName})",
                        integration.OperatorId,
                        integration.Name);
                }
            }

            _logger.LogInformation(
                "Jotform forms sync completed. Operators: {TotalOperators}, Success: {SuccessCount}, Failed: {FailureCount}, Total forms synced: {TotalSynced}",
                activeIntegrations.Count,
                successCount,
                failureCount,
                totalSynced);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during Jotform forms sync job");
            // Rethrowing after logging lets the caller, such as the job runner, see the run as
            // failed.
            throw;
        }
    }

    /// <summary>
    /// Syncs stale forms (forms not synced in the last 15 minutes) for all operators.
    /// </summary>
    public async Task SyncStaleFormsAsync(CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Starting Jotform stale forms sync job");

        try
        {
            // Get all active Jotform integrations
            var activeIntegrations = await _integrationRepository
                .ListAsync(new GetAllActiveJotformIntegrationsSpecification(), cancellationToken);

            if (activeIntegrations.Count == 0)
            {
                _logger.LogInformation("No active Jotform integrations found. Skipping stale forms sync.");
                return;
            }

            int totalSynced = 0;
            // Computed once before the loop, so every operator is measured against the same
            // instant; at 10:00 UTC the cutoff is 09:45.
            var staleCutoff = DateTime.UtcNow.AddMinutes(-StaleCutoffMinutes);

            foreach (var integration in activeIntegrations)
            {
                try
                {
                    // Check if there are any stale forms for this operator
                    var staleForms = await _formRepository
                        .ListAsync(new GetStaleJotformFormsSpecification(integration.OperatorId, staleCutoff), cancellationToken);

                    // The stale list only acts as a gate: its size decides whether to call the
                    // API, and the call below syncs the operator's forms through the same method
                    // as the full sync rather than just these rows.
                    if (staleForms.Count == 0)
                    {
                        continue; // No stale forms for this operator, skip
                    }

                    _logger.LogInformation(
                        "Found {Count} stale forms for operator {OperatorId}. Syncing from API...",
                        staleForms.Count,
                        integration.OperatorId);

                    var apiKey = _encryptionService.Decrypt(integration.EncryptedApiKey);
                    var teamId = string.IsNullOrWhiteSpace(integration.TeamId) ? null : integration.TeamId.Trim();
                    var (formsCount, apiLimitLeft) = await _jotformService.SyncFormsFromApiAsync(
                        integration.OperatorId,
                        apiKey,
                        integration.BaseUrl,
                        teamId,
                        cancellationToken);
                    
                    totalSynced += formsCount;
                    
                    _logger.LogInformation(
                        "Synced {Count} forms for operator {OperatorId}. API limit left: {LimitLeft}",
                        formsCount,
                        integration.OperatorId,
                        apiLimitLeft);
                }
                catch (Exception ex)
                {
                    // Unlike the full sync, failures here are only logged and not counted.
                    _logger.LogError(ex,
                        "Error syncing stale forms for operator {OperatorId}",
                        integration.OperatorId);
                }
            }

            _logger.LogInformation(
                "Jotform stale forms sync completed. Total forms synced: {TotalSynced}",
                totalSynced);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during Jotform stale forms sync job");
            throw;
        }
    }
}
