/*
 * Exposes the HTTP endpoints for document integrations: listing and detail reads, connection
 * checks, create and update, credential changes, starting, resuming and cancelling syncs,
 * deletion, sync logs, folders, synced documents, health, cleanup of abandoned sync logs, and the
 * active and auto-sync switches. Most actions build or complete a request object from route, query
 * or body values. They then hand it to the inherited ExecuteTypedRequestAsync with a success
 * message, which produces the response. Two actions work differently. The route-less sync finds
 * the integration itself through the injected user, user service and repository, and the cleanup
 * action calls a job supplied for that request alone.
 */
using Ardalis.Specification;
using Pelrilia.Application.BackgroundJobs;
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Models;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Common.Response;
using Pelrilia.Application.Dto;
using Pelrilia.Application.Identity.Users;
using Pelrilia.Application.Requests.DocumentIntegrations;
using Pelrilia.Core.Domain.Schema;
using Pelrilia.Core.Domain.Schema.Enums;
using Pelrilia.Infrastructure.Auth.Permissions;
using Microsoft.AspNetCore.Mvc;
using NSwag.Annotations;

namespace Pelrilia.Host.Controllers.Integrations;

/// <summary>
/// Controller for document integration (document management) endpoints.
/// </summary>
public class DMSController : IntegrationsBaseController
{
    /// <summary>
    /// Read only by the route-less sync, which uses it to resolve the caller's operator and to get
    /// the tenant for the integration lookup.
    /// </summary>
    private readonly ICurrentUser _currentUser;
    /// <summary>
    /// Read-only repository, queried only by the route-less sync to find the operator's active
    /// integration through a specification.
    /// </summary>
    private readonly IReadRepository<DocumentIntegration> _integrationRepository;
    /// <summary>
    /// Used only as an input to operator resolution in the route-less sync; no other action touches
    /// it.
    /// </summary>
    private readonly IUserService _userService;

    /// <summary>
    /// All three dependencies come from dependency injection and are only stored here; no check is
    /// made for null.
    /// </summary>
    public DMSController(ICurrentUser currentUser, IReadRepository<DocumentIntegration> integrationRepository, IUserService userService)
    {
        _currentUser = currentUser;
        _integrationRepository = integrationRepository;
        _userService = userService;
    }
    /// <summary>
    /// Gets a paginated list of document integrations.
    /// </summary>
    [HttpGet("list")]
    [MustHavePermission("View", "DocumentIntegrations")]
    [OpenApiOperation("Get a paginated list of document integrations.", "Supports filtering by search string, operator ID, active status, and provider type (GoogleDrive, SharePoint, ClickHelp).")]
    [ProducesResponseType(typeof(ApiResponse<PaginationResponse<DocumentIntegrationDto>>), 200)]
    [ProducesResponseType(typeof(ApiResponse), 400)]
    [ProducesResponseType(typeof(ApiResponse), 401)]
    [ProducesResponseType(typeof(ApiResponse), 500)]
    public Task<IActionResult> GetIntegrationsAsync([FromQuery] GetDocumentIntegrationsRequest request)
    {
        // Every filter and paging value comes from query-string binding, and the request passes
        // through unchanged.
        return ExecuteTypedRequestAsync<GetDocumentIntegrationsRequest, PaginationResponse<DocumentIntegrationDto>>(request, "Document integrations retrieved successfully.");
    }

    /// <summary>
    /// Gets document integrations by operator ID.
    /// </summary>
    [HttpGet("operator/{operatorId:guid}")]
    [MustHavePermission("View", "DocumentIntegrations")]
    [OpenApiOperation("Get document integrations by operator ID.", "Returns a paginated list of document integrations for the specified operator.")]
    [ProducesResponseType(typeof(ApiResponse<PaginationResponse<DocumentIntegrationDto>>), 200)]
    [ProducesResponseType(typeof(ApiResponse), 400)]
    [ProducesResponseType(typeof(ApiResponse), 401)]
    [ProducesResponseType(typeof(ApiResponse), 500)]
    public Task<IActionResult> GetIntegrationsByOperatorIdAsync(Guid operatorId, [FromQuery] int pageNumber = 1, [FromQuery] int pageSize = 100)
    {
        // Builds the same request type as the list endpoint, but only operator and paging are set,
        // so other filters keep their defaults. For example, operator/{id}?pageSize=20 gives
        // PageNumber 1 and PageSize 20, while omitting both gives 1 and 100.
        var request = new GetDocumentIntegrationsRequest { OperatorId = operatorId, PageNumber = pageNumber, PageSize = pageSize };
        return ExecuteTypedRequestAsync<GetDocumentIntegrationsRequest, PaginationResponse<DocumentIntegrationDto>>(request, "Document integrations retrieved successfully.");
    }

    /// <summary>
    /// Gets document integration details by ID.
    /// </summary>
    [HttpGet("{id:guid}")]
    [MustHavePermission("View", "DocumentIntegrations")]
    [OpenApiOperation("Get document integration details by ID.", "")]
    [ProducesResponseType(typeof(ApiResponse<DocumentIntegrationDto>), 200)]
    [ProducesResponseType(typeof(ApiResponse), 404)]
    [ProducesResponseType(typeof(ApiResponse), 401)]
    [ProducesResponseType(typeof(ApiResponse), 500)]
    public Task<IActionResult> GetIntegrationAsync(Guid id)
    {
        // The route id is wrapped in a query object; the 404 declared above can only come from how
        // that query is handled.
        return ExecuteTypedRequestAsync<GetDocumentIntegrationQuery, DocumentIntegrationDto>(new GetDocumentIntegrationQuery(id), "Document integration retrieved successfully.");
    }

    /// <summary>
    /// Validates connection without saving the integration.
    /// </summary>
    [HttpPost("validate")]
    [MustHavePermission("View", "DocumentIntegrations")]
    [OpenApiOperation("Test connection to document source without saving.", "Validates credentials and connectivity for ClickHelp, SharePoint, or Google Drive before creating an integration.")]
    [ProducesResponseType(typeof(ApiResponse<Application.Common.Interfaces.ConnectionValidationResult>), 200)]
    [ProducesResponseType(typeof(ApiResponse), 400)]
    [ProducesResponseType(typeof(ApiResponse), 401)]
    [ProducesResponseType(typeof(ApiResponse), 500)]
    public Task<IActionResult> ValidateConnectionAsync(ValidateConnectionRequest request)
    {
        // Needs only View permission, because it checks a connection without persisting anything.
        // The create and update actions below check the OperatorIntegrations resource instead.
        return ExecuteTypedRequestAsync<ValidateConnectionRequest, Application.Common.Interfaces.ConnectionValidationResult>(request, "Connection validated successfully.");
    }

    /// <summary>
    /// Validates an existing integration by ID.
    /// </summary>
    [HttpPost("{id:guid}/validate")]
    [MustHavePermission("View", "DocumentIntegrations")]
    [OpenApiOperation("Validate an existing integration by ID.", "Tests the connection of an existing integration using its stored credentials.")]
    [ProducesResponseType(typeof(ApiResponse<Application.Common.Interfaces.ConnectionValidationResult>), 200)]
    [ProducesResponseType(typeof(ApiResponse), 400)]
    [ProducesResponseType(typeof(ApiResponse), 401)]
    [ProducesResponseType(typeof(ApiResponse), 404)]
    [ProducesResponseType(typeof(ApiResponse), 500)]
    public Task<IActionResult> ValidateExistingIntegrationAsync(Guid id)
    {
        // Only the integration id is supplied, so the check relies on the credentials already
        // stored for that integration rather than on anything in the body.
        var request = new ValidateExistingIntegrationRequest { IntegrationId = id };
        return ExecuteTypedRequestAsync<ValidateExistingIntegrationRequest, Application.Common.Interfaces.ConnectionValidationResult>(request, "Integration validated successfully.");
    }
    /// <summary>
    /// Creates a new document integration.
    /// </summary>
    [HttpPost("create")]
    [MustHavePermission("Create", "OperatorIntegrations")]
    [OpenApiOperation("Create a new document integration.", "")]
    [ProducesResponseType(typeof(ApiResponse<Guid>), 201)]
    [ProducesResponseType(typeof(ApiResponse), 400)]
    [ProducesResponseType(typeof(ApiResponse), 401)]
    [ProducesResponseType(typeof(ApiResponse), 409)]
    [ProducesResponseType(typeof(ApiResponse), 500)]
    public Task<IActionResult> CreateIntegrationAsync(CreateDocumentIntegrationRequest request)
    {
        // Create and both update actions check permissions on the OperatorIntegrations resource,
        // while every other action in this controller checks DocumentIntegrations.
        return ExecuteTypedRequestAsync<CreateDocumentIntegrationRequest, Guid>(request, "Document integration created successfully.");
    }

    /// <summary>
    /// Updates an existing document integration.
    /// </summary>
    [HttpPut("{id:guid}")]
    [MustHavePermission("Update", "OperatorIntegrations")]
    [OpenApiOperation("Update an existing document integration.", "")]
    [ProducesResponseType(typeof(ApiResponse<Guid>), 200)]
    [ProducesResponseType(typeof(ApiResponse), 400)]
    [ProducesResponseType(typeof(ApiResponse), 401)]
    [ProducesResponseType(typeof(ApiResponse), 404)]
    [ProducesResponseType(typeof(ApiResponse), 500)]
    public Task<IActionResult> UpdateIntegrationAsync(Guid id, UpdateDocumentIntegrationRequest request)
    {
        // Setting the id after binding makes the route decide which integration is updated. If the
        // body carries id A and the route carries B, integration B is the target.
        request.Id = id;
        return ExecuteTypedRequestAsync<UpdateDocumentIntegrationRequest, Guid>(request, "Document integration updated successfully.");
    }

    /// <summary>
    /// Updates document integration credentials.
    /// </summary>
    [HttpPut("{id:guid}/credentials")]
    [MustHavePermission("Update", "OperatorIntegrations")]
    [OpenApiOperation("Update document integration credentials.", "")]
    [ProducesResponseType(typeof(ApiResponse<Guid>), 200)]
    [ProducesResponseType(typeof(ApiResponse), 400)]
    [ProducesResponseType(typeof(ApiResponse), 401)]
    [ProducesResponseType(typeof(ApiResponse), 404)]
    [ProducesResponseType(typeof(ApiResponse), 500)]
    public Task<IActionResult> UpdateIntegrationCredentialsAsync(Guid id, UpdateDocumentIntegrationCredentialsRequest request)
    {
        // As with the general update, the route id overwrites any id bound from the body before
        // the request is sent.
        request.Id = id;
        return ExecuteTypedRequestAsync<UpdateDocumentIntegrationCredentialsRequest, Guid>(request, "Document integration credentials updated successfully.");
    }

    /// <summary>
    /// Syncs documents from document source.
    /// </summary>
    [HttpPost("{id:guid}/sync")]
    [MustHavePermission("View", "DocumentIntegrations")]
    [OpenApiOperation("Sync document integration.", "")]
    [ProducesResponseType(typeof(ApiResponse<Guid>), 200)]
    [ProducesResponseType(typeof(ApiResponse), 400)]
    [ProducesResponseType(typeof(ApiResponse), 401)]
    [ProducesResponseType(typeof(ApiResponse), 404)]
    [ProducesResponseType(typeof(ApiResponse), 500)]
    public Task<IActionResult> SyncIntegrationAsync(Guid id, SyncDocumentIntegrationRequest request)
    {
        // The route id is always the target here. Any IntegrationId in the body is ignored, unlike
        // the route-less overload that reads it. Only SyncType and Force are copied from the body.
        var command = new TriggerDocumentSyncCommand
        {
            IntegrationId = id,
            SyncType = request.SyncType,
            Force = request.Force
        };

        // Returns as soon as the command is handled and yields a Guid. The success text does not
        // by itself show that the document transfer has finished.
        return ExecuteTypedRequestAsync<TriggerDocumentSyncCommand, Guid>(command, "Document integration synced successfully.");
    }

    /// <summary>
    /// Syncs documents using the current operator's active integration.
    /// This endpoint supports clients posting to /sync without a route id.
    /// </summary>
    [HttpPost("sync")]
    [MustHavePermission("View", "DocumentIntegrations")]
    [OpenApiOperation("Sync document integration.", "Backwards-compatible endpoint for clients posting to /sync without route id. Uses request.integrationId when provided; otherwise resolves the current operator's active integration.")]
    [ProducesResponseType(typeof(ApiResponse<Guid>), 200)]
    [ProducesResponseType(typeof(ApiResponse), 400)]
    [ProducesResponseType(typeof(ApiResponse), 401)]
    [ProducesResponseType(typeof(ApiResponse), 404)]
    [ProducesResponseType(typeof(ApiResponse), 500)]
    public async Task<IActionResult> SyncIntegrationAsync(SyncDocumentIntegrationRequest request, CancellationToken cancellationToken)
    {
        // Assigned on exactly one branch below before it is used to build the command.
        Guid integrationId;

        // The pattern accepts only a non-null id that is not Guid.Empty. An all-zero id is treated
        // the same as a missing one and falls through to operator resolution.
        if (request.IntegrationId is { } explicitIntegrationId && explicitIntegrationId != Guid.Empty)
        {
            integrationId = explicitIntegrationId;
        }
        else
        {
            Guid operatorId;
            // Only UnauthorizedException is caught here. Any other failure from operator
            // resolution or the repository call propagates out of the action.
            try
            {
                operatorId = await DocumentIntegrationOperatorAccess.ResolveCurrentUserOperatorIdAsync(_currentUser, _userService, cancellationToken);
            }
            catch (UnauthorizedException)
            {
                // A missing operator context becomes 400 rather than 401, because the caller can
                // still succeed by sending an integration id in the body.
                return BadRequest("Integration ID is required when operator context is unavailable.");
            }

            // A null tenant is replaced with an empty string, so the specification always receives
            // a non-null tenant value together with the resolved operator id.
            var spec = new GetActiveIntegrationByOperatorSpecification(operatorId, _currentUser.GetTenant() ?? string.Empty);
            // FirstOrDefaultAsync takes only the first match. If the specification matches several
            // integrations, the rest are not used for this sync.
            var integration = await _integrationRepository.FirstOrDefaultAsync(spec, cancellationToken);

            // When no active integration matches, the action returns 404 and no sync command is
            // created or sent.
            if (integration is null)
            {
                return NotFound("No active integration found for current operator.");
            }

            integrationId = integration.Id;
        }

        // Both branches end in the same command shape as the route-based sync, so downstream
        // handling cannot tell how the id was found.
        var command = new TriggerDocumentSyncCommand
        {
            IntegrationId = integrationId,
            SyncType = request.SyncType,
            Force = request.Force
        };

        // Awaited because this overload is async, unlike the others that return the base helper's
        // task directly.
        return await ExecuteTypedRequestAsync<TriggerDocumentSyncCommand, Guid>(command, "Document integration synced successfully.");
    }

    /// <summary>
    /// Resumes document sync from checkpoint.
    /// </summary>
    [HttpPost("sync/{syncLogId:guid}/resume")]
    [MustHavePermission("Update", "DocumentIntegrations")]
    [OpenApiOperation("Resume document sync from checkpoint.", "")]
    [ProducesResponseType(typeof(ApiResponse<Guid>), 200)]
    [ProducesResponseType(typeof(ApiResponse), 400)]
    [ProducesResponseType(typeof(ApiResponse), 401)]
    [ProducesResponseType(typeof(ApiResponse), 404)]
    [ProducesResponseType(typeof(ApiResponse), 500)]
    public Task<IActionResult> ResumeSyncAsync(Guid syncLogId)
    {
        // Resume is keyed by a sync log id, not an integration id, and requires Update permission
        // rather than the View permission used to start a sync.
        var request = new ResumeDocumentSyncRequest { SyncLogId = syncLogId };
        return ExecuteTypedRequestAsync<ResumeDocumentSyncRequest, Guid>(request, "Document sync resumed successfully.");
    }

    /// <summary>
    /// Cancel document sync.
    /// </summary>
    [HttpPost("{id:guid}/sync/cancel")]
    [MustHavePermission("Update", "DocumentIntegrations")]
    [OpenApiOperation("Cancel an in-progress document sync.", "Stops a currently running sync job for the specified integration.")]
    [ProducesResponseType(typeof(ApiResponse<bool>), 200)]
    [ProducesResponseType(typeof(ApiResponse), 400)]
    [ProducesResponseType(typeof(ApiResponse), 401)]
    [ProducesResponseType(typeof(ApiResponse), 404)]
    [ProducesResponseType(typeof(ApiResponse), 500)]
    public Task<IActionResult> CancelSyncAsync(Guid id)
    {
        // Cancellation is addressed by integration id, and the handler's result is a bool rather
        // than a Guid.
        var request = new CancelDocumentSyncCommand { IntegrationId = id };
        return ExecuteTypedRequestAsync<CancelDocumentSyncCommand, bool>(request, "Sync cancelled successfully.");
    }

    /// <summary>
    /// Deletes a document integration.
    /// </summary>
    [HttpDelete("{id:guid}")]
    [MustHavePermission("Delete", "DocumentIntegrations")]
    [OpenApiOperation("Delete a document integration.", "")]
    [ProducesResponseType(typeof(ApiResponse), 200)]
    [ProducesResponseType(typeof(ApiResponse), 404)]
    [ProducesResponseType(typeof(ApiResponse), 401)]
    [ProducesResponseType(typeof(ApiResponse), 500)]
    public Task<IActionResult> DeleteIntegrationAsync(Guid id)
    {
        // The id is passed through the command's constructor; the typed result is a Guid, although
        // the 200 response above is declared without a data type.
        return ExecuteTypedRequestAsync<DeleteDocumentIntegrationCommand, Guid>(new DeleteDocumentIntegrationCommand(id), "Document integration deleted successfully.");
    }
    /// <summary>
    /// Gets document integration sync logs.
    /// </summary>
    [HttpGet("{id:guid}/sync-logs")]
    [MustHavePermission("View", "DocumentIntegrations")]
    [OpenApiOperation("Get document integration sync logs.", "")]
    [ProducesResponseType(typeof(ApiResponse<PaginationResponse<DocumentSyncLogDto>>), 200)]
    [ProducesResponseType(typeof(ApiResponse), 400)]
    [ProducesResponseType(typeof(ApiResponse), 401)]
    [ProducesResponseType(typeof(ApiResponse), 404)]
    [ProducesResponseType(typeof(ApiResponse), 500)]
    public Task<IActionResult> GetIntegrationSyncLogsAsync(Guid id, [FromQuery] GetDocumentIntegrationSyncLogsRequest request)
    {
        // The route id overwrites any integration id bound from the query, so paging and filters
        // come from the query string and the target comes from the route.
        request.IntegrationId = id;
        return ExecuteTypedRequestAsync<GetDocumentIntegrationSyncLogsRequest, PaginationResponse<DocumentSyncLogDto>>(request, "Document integration sync logs retrieved successfully.");
    }

    /// <summary>
    /// Gets document integration folders.
    /// </summary>
    [HttpGet("{id:guid}/folders")]
    [MustHavePermission("View", "DocumentIntegrations")]
    [OpenApiOperation("Get document integration folders.", "")]
    [ProducesResponseType(typeof(ApiResponse<PaginationResponse<DocumentIntegrationFolderDto>>), 200)]
    [ProducesResponseType(typeof(ApiResponse), 400)]
    [ProducesResponseType(typeof(ApiResponse), 401)]
    [ProducesResponseType(typeof(ApiResponse), 404)]
    [ProducesResponseType(typeof(ApiResponse), 500)]
    public Task<IActionResult> GetIntegrationFoldersAsync(Guid id, [FromQuery] GetDocumentIntegrationFoldersRequest request)
    {
        // Same pattern as the sync logs: the route id is applied after query binding, so the query
        // cannot select a different integration.
        request.IntegrationId = id;
        return ExecuteTypedRequestAsync<GetDocumentIntegrationFoldersRequest, PaginationResponse<DocumentIntegrationFolderDto>>(request, "Document integration folders retrieved successfully.");
    }

    /// <summary>
    /// Gets document integration synced documents.
    /// </summary>
    [HttpGet("{id:guid}/documents")]
    [MustHavePermission("View", "DocumentIntegrations")]
    [OpenApiOperation("Get document integration synced documents.", "")]
    [ProducesResponseType(typeof(ApiResponse<PaginationResponse<SyncedDocumentDto>>), 200)]
    [ProducesResponseType(typeof(ApiResponse), 400)]
    [ProducesResponseType(typeof(ApiResponse), 401)]
    [ProducesResponseType(typeof(ApiResponse), 404)]
    [ProducesResponseType(typeof(ApiResponse), 500)]
    public Task<IActionResult> GetIntegrationDocumentsAsync(Guid id, [FromQuery] GetSyncedDocumentsRequest request)
    {
        // The route id replaces whatever the query string supplied for IntegrationId before the
        // request is sent.
        request.IntegrationId = id;
        return ExecuteTypedRequestAsync<GetSyncedDocumentsRequest, PaginationResponse<SyncedDocumentDto>>(request, "Document integration synced documents retrieved successfully.");
    }
    /// <summary>
    /// Gets document integration health status.
    /// </summary>
    [HttpGet("health")]
    [MustHavePermission("View", "DocumentIntegrations")]
    [OpenApiOperation("Get document integration health status.", "")]
    [ProducesResponseType(typeof(ApiResponse<DocumentIntegrationHealthDto>), 200)]
    [ProducesResponseType(typeof(ApiResponse), 400)]
    [ProducesResponseType(typeof(ApiResponse), 401)]
    [ProducesResponseType(typeof(ApiResponse), 500)]
    public Task<IActionResult> GetIntegrationHealthAsync([FromQuery] Guid? operatorId = null)
    {
        // operatorId is optional. When it is absent, null is passed into the health query and the
        // handler decides what scope to report.
        return ExecuteTypedRequestAsync<GetDocumentIntegrationHealthQuery, DocumentIntegrationHealthDto>(new GetDocumentIntegrationHealthQuery(operatorId), "Document integration health status retrieved successfully.");
    }
    /// <summary>
    /// Cleanup abandoned sync logs
    /// </summary>
    [HttpPost("cleanup-abandoned-syncs")]
    [MustHavePermission("Update", "DocumentIntegrations")]
    [OpenApiOperation("Clean up abandoned sync logs", "Manually triggers cleanup of sync logs stuck in 'Started' status for more than 2 hours")]
    [ProducesResponseType(typeof(ApiResponse<string>), 200)]
    [ProducesResponseType(typeof(ApiResponse), 401)]
    [ProducesResponseType(typeof(ApiResponse), 500)]
    public async Task<IActionResult> CleanupAbandonedSyncsAsync(
        [FromServices] SyncLogCleanupJob cleanupJob)
    {
        // The job comes from the container for this request only. This action does not use
        // ExecuteTypedRequestAsync and builds its responses itself.
        try
        {
            await cleanupJob.CleanupOldLogsAsync();
            // The same sentence is passed as both arguments of the base class's Ok helper, so the
            // caller gets it as both payload and message.
            return Ok("Abandoned sync cleanup completed successfully", "Abandoned sync cleanup completed successfully");
        }
        catch (Exception ex)
        {
            // Any exception, of any type, becomes a 500 whose message includes ex.Message, so text
            // from the job's failure reaches the client.
            return StatusCode(500, ApiResponse.Error($"Error during cleanup: {ex.Message}"));
        }
    }

    /// <summary>
    /// Sets the active status of an integration.
    /// </summary>
    [HttpPost("{id:guid}/active")]
    [MustHavePermission("Update", "DocumentIntegrations")]
    [OpenApiOperation("Set integration active status", "Enables or disables a document integration")]
    [ProducesResponseType(typeof(ApiResponse<Guid>), 200)]
    [ProducesResponseType(typeof(ApiResponse), 404)]
    [ProducesResponseType(typeof(ApiResponse), 401)]
    [ProducesResponseType(typeof(ApiResponse), 500)]
    public Task<IActionResult> SetIntegrationActiveStatusAsync(Guid id, [FromBody] SetIntegrationActiveStatusDto dto, CancellationToken cancellationToken = default)
    {
        // Only the boolean is taken from the body; the integration comes from the route.
        var request = new SetIntegrationActiveStatusRequest
        {
            IntegrationId = id,
            IsActive = dto.IsActive
        };

        // The message depends on the requested value: true gives the activation text and false
        // gives the deactivation text. The message is chosen without checking the integration's
        // previous state.
        return ExecuteTypedRequestAsync<SetIntegrationActiveStatusRequest, Guid>(
            request,
            dto.IsActive ? "Integration activated successfully." : "Integration deactivated successfully.");
    }

    /// <summary>
    /// Sets the auto sync status of an integration.
    /// </summary>
    [HttpPost("{id:guid}/auto-sync")]
    [MustHavePermission("Update", "DocumentIntegrations")]
    [OpenApiOperation("Set integration auto sync status", "Enables or disables automatic syncing for a document integration")]
    [ProducesResponseType(typeof(ApiResponse<Guid>), 200)]
    [ProducesResponseType(typeof(ApiResponse), 404)]
    [ProducesResponseType(typeof(ApiResponse), 401)]
    [ProducesResponseType(typeof(ApiResponse), 500)]
    public Task<IActionResult> SetIntegrationAutoSyncStatusAsync(Guid id, [FromBody] SetIntegrationAutoSyncStatusDto dto, CancellationToken cancellationToken = default)
    {
        // Mirrors the active-status action: the route supplies the integration and the body
        // supplies only IsAutoSync.
        var request = new SetIntegrationAutoSyncStatusRequest
        {
            IntegrationId = id,
            IsAutoSync = dto.IsAutoSync
        };

        // As with the active flag, the message follows the requested value: true gives "enabled"
        // and false gives "disabled", whether or not the setting actually changed.
        return ExecuteTypedRequestAsync<SetIntegrationAutoSyncStatusRequest, Guid>(
            request,
            dto.IsAutoSync ? "Auto sync enabled successfully." : "Auto sync disabled successfully.");
    }
}
