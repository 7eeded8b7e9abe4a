/*
 * Serves a mobile file download. It loads the synced document with its integration and operator
 * and checks that the caller's operator owns it. For callers without unrestricted access, it also
 * checks the allowed-ID list and the operator's download switch. It then opens the stored file and
 * returns the stream together with name, type and size. Each failure becomes a not-found,
 * unauthorized or forbidden exception, and other storage errors are logged and wrapped in a plain
 * Exception. The handler does not dispose the stream; it hands it on in the result.
 */
using Microsoft.Extensions.Logging;
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Common.FileStorage;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Core.Domain.Schema;

namespace Pelrilia.Application.Requests.Mobile;

public class DownloadDocumentRequestHandler : IRequestHandler<DownloadDocumentRequest, DocumentDownloadResult>
{
    private readonly IReadRepository<SyncedDocument> _documentRepository;
    private readonly IFileStorageService _fileStorage;
    private readonly ICurrentUser _currentUser;
    private readonly IUserDocumentAccessService _documentAccessService;
    private readonly ILogger<DownloadDocumentRequestHandler> _logger;

    public DownloadDocumentRequestHandler(
        IReadRepository<SyncedDocument> documentRepository,
        IFileStorageService fileStorage,
        ICurrentUser currentUser,
        IUserDocumentAccessService documentAccessService,
        ILogger<DownloadDocumentRequestHandler> logger)
    {
        _documentRepository = documentRepository;
        _fileStorage = fileStorage;
        _currentUser = currentUser;
        _documentAccessService = documentAccessService;
        _logger = logger;
    }

    public async Task<DocumentDownloadResult> Handle(DownloadDocumentRequest request, CancellationToken cancellationToken)
    {
        var userId = _currentUser.GetUserId();
        var operatorId = _currentUser.GetOperatorId();

        _logger.LogInformation(
            "User {UserId} requesting download for document {DocumentId}",
            userId, request.DocumentId);

        // Use specification to include Integration and Operator entities
        var spec = new GetSyncedDocumentWithIntegrationSpecification(request.DocumentId);
        // A missing ID yields null here, which becomes a NotFoundException before any access check
        // runs.
        var document = await _documentRepository.FirstOrDefaultAsync(spec, cancellationToken);

        if (document == null)
        {
            throw new NotFoundException("Document not found");
        }

        // Verify operator access
        if (document.Integration.OperatorId.ToString() != operatorId)
        {
            // The check above is an exact string match between the claim and the default
            // Guid.ToString() text of the document's operator, and a mismatch is logged with both
            // operator IDs before rejecting.
            _logger.LogWarning(
                "User {UserId} (Operator {UserOperatorId}) attempted to access document {DocumentId} (Operator {DocumentOperatorId})",
                userId, operatorId, request.DocumentId, document.Integration.OperatorId);

            throw new UnauthorizedException("You do not have access to this document");
        }

        // Callers with unrestricted access skip both the allowed-list check and the operator's
        // download switch below.
        if (!await _documentAccessService.HasUnrestrictedDocumentAccessAsync(cancellationToken).ConfigureAwait(false))
        {
            var allowedDocumentIds = await _documentAccessService.GetAllowedDocumentIdsAsync(cancellationToken).ConfigureAwait(false);
            // A null list counts as no access on this path, just like a list that lacks the
            // document's ID.
            if (allowedDocumentIds == null || !allowedDocumentIds.Contains(document.Id))
            {
                throw new UnauthorizedException("You do not have access to this document");
            }

            // Only an explicit false blocks the download; a null Operator or a true flag lets it
            // proceed.
            if (document.Integration.Operator?.DocumentDownloadEnabled == false)
            {
                throw new ForbiddenException("Document downloads are disabled for this operator.");
            }
        }

        Stream fileStream;
        try
        {
            fileStream = await _fileStorage.GetFileStreamAsync(document.StorageKey, cancellationToken);

            // Check if stream is null or empty
            if (fileStream == null || fileStream == Stream.Null)
            {
                // Both a null result and Stream.Null count as a missing file.
                _logger.LogError(
                    "File not found in storage for document {DocumentId} with StorageKey {StorageKey}",
                    request.DocumentId, document.StorageKey);
                // This exception passes through the catch filter below unwrapped, so callers still
                // see NotFoundException.
                throw new NotFoundException($"Document file not found in storage: {document.FileName}");
            }
        }
        catch (Exception ex) when (ex is not NotFoundException)
        {
            // Any other storage failure is logged with the key and rethrown as a plain Exception
            // that keeps the original as its inner exception.
            _logger.LogError(ex,
                "Error retrieving file from storage for document {DocumentId} with StorageKey {StorageKey}",
                request.DocumentId, document.StorageKey);
            throw new Exception($"Error retrieving document file: {ex.Message}", ex);
        }

        _logger.LogInformation(
            "Document {DocumentId} ({FileName}, {FileSize} bytes) successfully retrieved for user {UserId}",
            request.DocumentId, document.FileName, document.FileSize, userId);

        return new DocumentDownloadResult
        {
            Stream = fileStream,
            FileName = document.FileName,
            ContentType = document.ContentType,
            FileSize = document.FileSize
        };
    }
}

/// <summary>
/// Holds the open stream plus metadata that comes from the document record, not from the stream, so
/// FileSize is the stored value.
/// </summary>
public class DocumentDownloadResult
{
    public Stream Stream { get; set; } = null!;
    public string FileName { get; set; } = null!;
    public string ContentType { get; set; } = null!;
    public long FileSize { get; set; }
}
