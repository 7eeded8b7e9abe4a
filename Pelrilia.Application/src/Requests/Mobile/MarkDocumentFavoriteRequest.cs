/*
 * Sets or clears the current user's favorite flag on one synced document and returns the id of
 * that user's status record for it. The handler first loads the document together with its
 * integration. It rejects the request when the document is missing, when the integration's
 * operator differs from the caller's, or when the caller lacks unrestricted access and the
 * document id is absent from the allowed list. Only after these checks does it read or create the
 * per-user status record, apply the flag and save it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Core.Domain.Schema;
using MediatR;
using Microsoft.Extensions.Logging;

namespace Pelrilia.Application.Requests.Mobile;

/// <summary>
/// Request to mark a document as favorite for a user (mobile)
/// </summary>
public class MarkDocumentFavoriteRequest(Guid documentId, bool isFavorite) : IRequest<Guid>
{
    public Guid DocumentId { get; set; } = documentId;
    public bool IsFavorite { get; set; } = isFavorite;
}

/// <summary>
/// Handler for marking documents as favorite
/// </summary>
public class MarkDocumentFavoriteRequestHandler : IRequestHandler<MarkDocumentFavoriteRequest, Guid>
{
    /// <summary>
    /// Writable, because status records are both added and updated here, while documents are only
    /// read.
    /// </summary>
    private readonly IRepository<UserDocumentStatus> _statusRepository;
    private readonly IReadRepository<SyncedDocument> _documentRepository;
    private readonly ICurrentUser _currentUser;
    private readonly IUserDocumentAccessService _documentAccessService;
    private readonly ILogger<MarkDocumentFavoriteRequestHandler> _logger;

    public MarkDocumentFavoriteRequestHandler(
        IRepository<UserDocumentStatus> statusRepository,
        IReadRepository<SyncedDocument> documentRepository,
        ICurrentUser currentUser,
        IUserDocumentAccessService documentAccessService,
        ILogger<MarkDocumentFavoriteRequestHandler> logger)
    {
        _statusRepository = statusRepository;
        _documentRepository = documentRepository;
        _currentUser = currentUser;
        _documentAccessService = documentAccessService;
        _logger = logger;
    }

    public async Task<Guid> Handle(MarkDocumentFavoriteRequest request, CancellationToken cancellationToken)
    {
        // The user id is kept as a string, the form that both the status specification and the
        // status constructor take.
        var userId = _currentUser.GetUserId().ToString();
        var operatorId = _currentUser.GetOperatorId();

        // Verify document exists and user has access to it
        var documentSpec = new GetSyncedDocumentWithIntegrationSpecification(request.DocumentId);
        var document = await _documentRepository.FirstOrDefaultAsync(documentSpec, cancellationToken);

        if (document == null)
        {
            throw new NotFoundException("Document not found");
        }

        // Verify user has access to this document via their operator
        if (document.Integration.OperatorId.ToString() != operatorId)
        {
            // The check compares string forms, so the integration's operator id is turned into
            // text before it is matched against the caller's operator id.
            throw new UnauthorizedException("You do not have access to this document");
        }

        // Verify user has permission to view this specific document
        var hasUnrestrictedAccess = await _documentAccessService
            .HasUnrestrictedDocumentAccessAsync(cancellationToken)
            .ConfigureAwait(false);

        // Callers with unrestricted access skip the allowed-id lookup entirely.
        if (!hasUnrestrictedAccess)
        {
            var allowedDocumentIds = await _documentAccessService.GetAllowedDocumentIdsAsync(cancellationToken).ConfigureAwait(false);
            // A null allowed list is treated the same as a list lacking this document, so access
            // is refused.
            if (allowedDocumentIds == null || !allowedDocumentIds.Contains(document.Id))
            {
                throw new UnauthorizedException("You do not have access to this document");
            }
        }

        // Get or create UserDocumentStatus
        var statusSpec = new GetUserDocumentStatusSpecification(userId, request.DocumentId);
        var status = await _statusRepository.FirstOrDefaultAsync(statusSpec, cancellationToken);

        if (status == null)
        {
            // Create new status record
            status = new UserDocumentStatus(userId, request.DocumentId);
            // A record is stored even when IsFavorite is false; in that case MarkFavorite is
            // simply not called on it before it is added.
            if (request.IsFavorite)
            {
                status.MarkFavorite();
            }
            await _statusRepository.AddAsync(status, cancellationToken);
        }
        else
        {
            // Update existing status
            if (request.IsFavorite)
            {
                status.MarkFavorite();
            }
            else
            {
                status.UnmarkFavorite();
            }
            // Existing records take either MarkFavorite or UnmarkFavorite, so asking again for the
            // current state still issues an update.
            await _statusRepository.UpdateAsync(status, cancellationToken);
        }

        _logger.LogInformation(
            "User {UserId} marked document {DocumentId} as {Status}",
            userId,
            request.DocumentId,
            request.IsFavorite ? "favorite" : "not favorite");

        // The status record's id is returned, not the document id.
        return status.Id;
    }
}
