/*
 * Sets or clears the completed flag on the current user's status row for one document, and returns
 * that row's id. The document must exist and belong to the caller's operator. Users without
 * unrestricted access must also have it in their allowed id set. Only after these checks is the
 * status row looked up, created when absent, and saved, so a refused request writes nothing.
 */
using MediatR;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Requests.Mobile;
using Pelrilia.Core.Domain.Schema;

namespace Pelrilia.Application.Requests.Mobile;

public class MarkDocumentCompletedRequestHandler : IRequestHandler<MarkDocumentCompletedRequest, Guid>
{
    private readonly IRepository<UserDocumentStatus> _statusRepository;
    private readonly IReadRepository<SyncedDocument> _documentRepository;
    private readonly ICurrentUser _currentUser;
    private readonly IUserDocumentAccessService _documentAccessService;
    private readonly Microsoft.Extensions.Logging.ILogger<MarkDocumentCompletedRequestHandler> _logger;

    public MarkDocumentCompletedRequestHandler(
        IRepository<UserDocumentStatus> statusRepository,
        IReadRepository<SyncedDocument> documentRepository,
        ICurrentUser currentUser,
        IUserDocumentAccessService documentAccessService,
        Microsoft.Extensions.Logging.ILogger<MarkDocumentCompletedRequestHandler> logger)
    {
        _statusRepository = statusRepository;
        _documentRepository = documentRepository;
        _currentUser = currentUser;
        _documentAccessService = documentAccessService;
        _logger = logger;
    }

    public async Task<Guid> Handle(MarkDocumentCompletedRequest request, CancellationToken cancellationToken)
    {
        // Status rows key users by the Guid's string form, matching the lookup in the favourites
        // handler.
        var userId = _currentUser.GetUserId().ToString();
        var operatorId = _currentUser.GetOperatorId();

        // Verify document exists and user has access
        var getDocumentWithIntegrationSpec = new GetSyncedDocumentWithIntegrationSpecification(request.DocumentId);
        // Integration is loaded by the specification because the operator check below reads
        // Integration.OperatorId.
        var document = await _documentRepository.FirstOrDefaultAsync(getDocumentWithIntegrationSpec, cancellationToken);

        if (document == null)
        {
            throw new NotFoundException("Document not found");
        }

        // Check if user has access to this document's integration
        if (document.Integration.OperatorId.ToString() != operatorId)
        {
            // A missing operator claim also lands here, since a null operatorId never equals the
            // Guid's string.
            throw new UnauthorizedException("You do not have access to this document");
        }

        if (!await _documentAccessService.HasUnrestrictedDocumentAccessAsync(cancellationToken).ConfigureAwait(false))
        {
            var allowed = await _documentAccessService.GetAllowedDocumentIdsAsync(cancellationToken).ConfigureAwait(false);
            // A null allowed set is treated the same as one that lacks this document.
            if (allowed == null || !allowed.Contains(document.Id))
                throw new UnauthorizedException("You do not have access to this document");
        }

        // Find or create user document status
        var getStatusSpec = new GetUserDocumentStatusSpecification(userId, request.DocumentId);
        var status = await _statusRepository.FirstOrDefaultAsync(getStatusSpec, cancellationToken);

        if (status == null)
        {
            // Create new status record
            status = new UserDocumentStatus(userId, request.DocumentId);
            // A new row is added even when IsCompleted is false, which leaves a stored status that
            // is simply not completed.
            if (request.IsCompleted)
            {
                status.MarkCompleted();
            }
            await _statusRepository.AddAsync(status, cancellationToken);
        }
        else
        {
            // Update existing status
            if (request.IsCompleted)
            {
                status.MarkCompleted();
            }
            else
            {
                // Clearing goes through UnmarkCompleted rather than leaving the row untouched, so
                // a repeated false request still saves the row.
                status.UnmarkCompleted();
            }
            await _statusRepository.UpdateAsync(status, cancellationToken);
        }

        _logger.LogInformation(
            "User {UserId} marked document {DocumentId} as {Status}",
            userId, request.DocumentId, request.IsCompleted ? "completed" : "not completed");

        return status.Id;
    }
}

/// <summary>
/// Matches at most one user and document pair as used by FirstOrDefaultAsync, which takes the first
/// row if several match.
/// </summary>
public class GetUserDocumentStatusSpecification : Ardalis.Specification.Specification<UserDocumentStatus>
{
    public GetUserDocumentStatusSpecification(string userId, Guid documentId)
    {
        Query
            .Where(s => s.UserId == userId && s.DocumentId == documentId);
    }
}
