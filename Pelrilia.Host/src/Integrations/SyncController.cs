/*
 * Serves mobile delta sync, document download, and endpoints that change per-user and per-document
 * settings on synced documents. Paged reads bind their inputs into a request and pass it to the
 * inherited ExecuteTypedRequestAsync with a success message. The download and each status or
 * category change send their request straight through Mediator and build the response here. This
 * lets the file be streamed and lets the message follow the requested value or the returned count.
 * Reads need View and changes need Update, on SyncedDocuments for document settings and on
 * UserDocumentStatuses for completed and favorite marks.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using NSwag.Annotations;
using Pelrilia.Application.Common.Models;
using Pelrilia.Application.Common.Response;
using Pelrilia.Application.Requests.DocumentIntegrations;
using Pelrilia.Application.Requests.Mobile;
using Pelrilia.Application.Dto.Mobile;
using Pelrilia.Infrastructure.Auth.Permissions;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Pelrilia.Host.Controllers.Integrations;

public class SyncController : IntegrationsBaseController
{
    [HttpGet("delta")]
    [MustHavePermission(ActionConst.View, ResourceConst.SyncedDocuments)]
    [OpenApiOperation("Get delta sync for mobile app", "Returns documents that have changed since the last sync timestamp")]
    [ProducesResponseType(typeof(ApiResponse<MobileSyncResponseDto>), 200)]
    [ProducesResponseType(typeof(ApiResponse), 400)]
    [ProducesResponseType(typeof(ApiResponse), 401)]
    [ProducesResponseType(typeof(ApiResponse), 500)]
    public async Task<IActionResult> GetDeltaSyncAsync(
        [FromQuery] DateTime? lastSyncTimestamp,
        [FromQuery] string? deviceId,
        [FromQuery] int pageSize = 100,
        [FromQuery] string? continuationToken = null,
        CancellationToken cancellationToken = default)
    {
        // lastSyncTimestamp and deviceId are nullable and are forwarded as null when absent;
        // pageSize defaults to 100 and continuationToken to null.
        var request = new GetDeltaSyncRequest(
            lastSyncTimestamp,
            deviceId,
            pageSize,
            continuationToken);
        return await ExecuteTypedRequestAsync<GetDeltaSyncRequest, MobileSyncResponseDto>(
            request,
            "Delta sync retrieved successfully.");
    }

    /// <summary>
    /// The guid constraint means a non-GUID id does not match this route at all, so such a request
    /// never reaches the action.
    /// </summary>
    [HttpGet("documents/{id:guid}/download")]
    [MustHavePermission(ActionConst.View, ResourceConst.SyncedDocuments)]
    [OpenApiOperation("Download document file", "Streams the document file content")]
    [ProducesResponseType(typeof(FileStreamResult), 200)]
    [ProducesResponseType(typeof(ApiResponse), 404)]
    [ProducesResponseType(typeof(ApiResponse), 401)]
    [ProducesResponseType(typeof(ApiResponse), 500)]
    public async Task<IActionResult> DownloadDocumentAsync(
        Guid id,
        CancellationToken cancellationToken = default)
    {
        var request = new DownloadDocumentRequest(id);
        // The handler's result supplies the stream, content type, file name and size used below.
        var result = await Mediator.Send(request, cancellationToken);

        // Set headers for streaming support
        Response.Headers.Append("Accept-Ranges", "bytes");
        // Accept-Ranges tells clients they may ask for byte ranges, which the range processing
        // enabled below serves; Content-Length comes from the size the handler reports.
        Response.Headers.Append("Content-Length", result.FileSize.ToString());

        // File with a stream returns a FileStreamResult that writes and then disposes the stream.
        // The file name adds a Content-Disposition attachment header. enableRangeProcessing lets a
        // Range request get a 206 partial response, so for example bytes=0-1023 returns the first
        // 1024 bytes.
        return File(
            result.Stream,
            result.ContentType,
            result.FileName,
            enableRangeProcessing: true);
    }

    /// <summary>
    /// Pages default to 50 documents here, against 100 for the delta sync.
    /// </summary>
    [HttpGet("documents/favorites")]
    [MustHavePermission(ActionConst.View, ResourceConst.UserDocumentStatuses)]
    [OpenApiOperation("Get favorite documents", "Returns all documents marked as favorite by the current user")]
    [ProducesResponseType(typeof(ApiResponse<FavoriteDocumentsResponseDto>), 200)]
    [ProducesResponseType(typeof(ApiResponse), 400)]
    [ProducesResponseType(typeof(ApiResponse), 401)]
    [ProducesResponseType(typeof(ApiResponse), 500)]
    public async Task<IActionResult> GetFavoriteDocumentsAsync(
        [FromQuery] int pageSize = 50,
        [FromQuery] string? continuationToken = null,
        CancellationToken cancellationToken = default)
    {
        var request = new GetFavoriteDocumentsRequest(
            pageSize,
            continuationToken);
        return await ExecuteTypedRequestAsync<GetFavoriteDocumentsRequest, FavoriteDocumentsResponseDto>(
            request,
            "Favorite documents retrieved successfully.");
    }

    /// <summary>
    /// A body with IsCompleted false clears the mark, so one endpoint both sets and unsets it.
    /// </summary>
    [HttpPost("documents/{id:guid}/complete")]
    [MustHavePermission(ActionConst.Update, ResourceConst.UserDocumentStatuses)]
    [OpenApiOperation("Mark document as completed", "Marks a document as completed by the user")]
    [ProducesResponseType(typeof(ApiResponse<Guid>), 200)]
    [ProducesResponseType(typeof(ApiResponse), 404)]
    [ProducesResponseType(typeof(ApiResponse), 401)]
    [ProducesResponseType(typeof(ApiResponse), 500)]
    public async Task<IActionResult> MarkDocumentCompletedAsync(
        Guid id,
        [FromBody] MarkDocumentCompletedDto dto,
        CancellationToken cancellationToken = default)
    {
        var request = new MarkDocumentCompletedRequest(id, dto.IsCompleted);
        // The handler returns a Guid, which becomes the payload of the success response.
        var result = await Mediator.Send(request, cancellationToken);
        // The message follows the requested flag and does not re-read stored state: a body with
        // IsCompleted false yields Document marked as not completed.
        return Ok(ApiResponse<Guid>.Success(result, dto.IsCompleted 
            ? "Document marked as completed" 
            : "Document marked as not completed"));
    }

    [HttpPost("documents/{id:guid}/favorite")]
    [MustHavePermission(ActionConst.Update, ResourceConst.UserDocumentStatuses)]
    [OpenApiOperation("Mark document as favorite", "Marks a document as favorite by the user")]
    [ProducesResponseType(typeof(ApiResponse<Guid>), 200)]
    [ProducesResponseType(typeof(ApiResponse), 404)]
    [ProducesResponseType(typeof(ApiResponse), 401)]
    [ProducesResponseType(typeof(ApiResponse), 500)]
    public async Task<IActionResult> MarkDocumentFavoriteAsync(
        Guid id,
        [FromBody] MarkDocumentFavoriteDto dto,
        CancellationToken cancellationToken = default)
    {
        // Works like MarkDocumentCompletedAsync: IsFavorite false removes the favorite mark and
        // selects the unmarked message.
        var request = new MarkDocumentFavoriteRequest(id, dto.IsFavorite);
        var result = await Mediator.Send(request, cancellationToken);
        return Ok(ApiResponse<Guid>.Success(result, dto.IsFavorite 
            ? "Document marked as favorite" 
            : "Document unmarked as favorite"));
    }

    /// <summary>
    /// The bare documents/{id:guid} POST sets the mobile flag; the other single-document routes add
    /// a further segment, so they do not overlap.
    /// </summary>
    [HttpPost("documents/{id:guid}")]
    [MustHavePermission(ActionConst.Update, ResourceConst.SyncedDocuments)]
    [OpenApiOperation("Set document mobile enabled", "Enables or disables mobile access for a synced document")]
    [ProducesResponseType(typeof(ApiResponse<Guid>), 200)]
    [ProducesResponseType(typeof(ApiResponse), 404)]
    [ProducesResponseType(typeof(ApiResponse), 401)]
    [ProducesResponseType(typeof(ApiResponse), 500)]
    public async Task<IActionResult> SetDocumentMobileEnabledAsync(
        Guid id,
        [FromBody] SetDocumentMobileEnabledDto dto,
        CancellationToken cancellationToken = default)
    {
        var request = new SetDocumentMobileEnabledRequest(id, dto.IsEnabledForMobile);
        var result = await Mediator.Send(request, cancellationToken);
        return Ok(ApiResponse<Guid>.Success(result, dto.IsEnabledForMobile
            ? "Document enabled for mobile"
            : "Document disabled for mobile"));
    }

    [HttpPut("documents/{id:guid}/publication-category")]
    [MustHavePermission(ActionConst.Update, ResourceConst.SyncedDocuments)]
    [OpenApiOperation("Assign publication category to document", "Sets or clears the publication category for a synced document. Pass null to clear.")]
    [ProducesResponseType(typeof(ApiResponse<Guid>), 200)]
    [ProducesResponseType(typeof(ApiResponse), 404)]
    [ProducesResponseType(typeof(ApiResponse), 401)]
    [ProducesResponseType(typeof(ApiResponse), 500)]
    public async Task<IActionResult> SetDocumentPublicationCategoryAsync(
        Guid id,
        [FromBody] SetDocumentPublicationCategoryDto dto,
        CancellationToken cancellationToken = default)
    {
        // A null PublicationCategoryId is forwarded as is and means clear, which also picks the
        // cleared message.
        var request = new SetDocumentPublicationCategoryRequest(id, dto.PublicationCategoryId);
        var result = await Mediator.Send(request, cancellationToken);
        return Ok(ApiResponse<Guid>.Success(result, dto.PublicationCategoryId.HasValue
            ? "Publication category assigned."
            : "Publication category cleared."));
    }

    /// <summary>
    /// The literal publication-category segment is not a GUID, so this route cannot match
    /// documents/{id:guid}/publication-category.
    /// </summary>
    [HttpPut("documents/publication-category/bulk")]
    [MustHavePermission(ActionConst.Update, ResourceConst.SyncedDocuments)]
    [OpenApiOperation("Assign publication category to multiple documents", "Sets or clears the publication category for multiple synced documents. Pass null to clear.")]
    [ProducesResponseType(typeof(ApiResponse<int>), 200)]
    [ProducesResponseType(typeof(ApiResponse), 400)]
    [ProducesResponseType(typeof(ApiResponse), 401)]
    [ProducesResponseType(typeof(ApiResponse), 500)]
    public async Task<IActionResult> SetDocumentsPublicationCategoryBulkAsync(
        [FromBody] BulkSetDocumentPublicationCategoryDto dto,
        CancellationToken cancellationToken = default)
    {
        // The body's id list and category are copied into the request unchanged, leaving empty or
        // repeated ids to the handler.
        var request = new SetDocumentsPublicationCategoryBulkRequest
        {
            DocumentIds = dto.DocumentIds,
            PublicationCategoryId = dto.PublicationCategoryId
        };
        // Here the handler returns an int count, not an id.
        var result = await Mediator.Send(request, cancellationToken);
        // The count goes into the message; for example, a result of 3 with a category set gives
        // Publication category assigned to 3 documents.
        var message = dto.PublicationCategoryId.HasValue
            ? $"Publication category assigned to {result} documents."
            : $"Publication category cleared on {result} documents.";
        return Ok(ApiResponse<int>.Success(result, message));
    }

    /// <summary>
    /// [FromQuery] on a class binds each of its public properties from the query string by name, so
    /// the filters are whatever GetAllSyncedDocumentsRequest defines.
    /// </summary>
    [HttpGet("documents")]
    [MustHavePermission(ActionConst.View, ResourceConst.SyncedDocuments)]
    [OpenApiOperation("Get all synced documents", "Returns all synced documents with optional filtering by operator, integration, folder, publication category, search, sync date, and roleId (only documents assigned to that Identity role). Each document includes assignedRoles: operator-scoped roles mapped to that document for access control.")]
    [ProducesResponseType(typeof(ApiResponse<PaginationResponse<Application.Dto.SyncedDocumentDto>>), 200)]
    [ProducesResponseType(typeof(ApiResponse), 400)]
    [ProducesResponseType(typeof(ApiResponse), 401)]
    [ProducesResponseType(typeof(ApiResponse), 500)]
    public async Task<IActionResult> GetAllSyncedDocumentsAsync(
        [FromQuery] GetAllSyncedDocumentsRequest request,
        CancellationToken cancellationToken = default)
    {
        // The payload is a PaginationResponse of SyncedDocumentDto, matching the 200 response
        // declared above.
        return await ExecuteTypedRequestAsync<GetAllSyncedDocumentsRequest, PaginationResponse<Application.Dto.SyncedDocumentDto>>(
            request,
            "Synced documents retrieved successfully.");
    }
}

/// <summary>
/// Body of MarkDocumentCompletedAsync; an omitted property binds as false.
/// </summary>
public class MarkDocumentCompletedDto
{
    public bool IsCompleted { get; set; }
}

/// <summary>
/// Body of MarkDocumentFavoriteAsync; an omitted property binds as false, which unmarks.
/// </summary>
public class MarkDocumentFavoriteDto
{
    public bool IsFavorite { get; set; }
}

/// <summary>
/// Body of SetDocumentMobileEnabledAsync; an omitted property binds as false and disables mobile
/// access.
/// </summary>
public class SetDocumentMobileEnabledDto
{
    public bool IsEnabledForMobile { get; set; }
}

public class SetDocumentPublicationCategoryDto
{
    /// <summary>
    /// Null clears the document's category.
    /// </summary>
    public Guid? PublicationCategoryId { get; set; }
}

/// <summary>
/// Body of the bulk endpoint; the one category value applies to every listed id.
/// </summary>
public class BulkSetDocumentPublicationCategoryDto
{
    /// <summary>
    /// Initialized so that an omitted list arrives empty rather than null.
    /// </summary>
    public List<Guid> DocumentIds { get; set; } = new();
    public Guid? PublicationCategoryId { get; set; }
}
