/*
 * Builds one page of the current user's favourite documents for mobile clients. Favourite status
 * rows are read newest first, their documents are loaded for the caller's operator and, for users
 * without unrestricted access, narrowed to the allowed ids. Each surviving document is then mapped
 * to a mobile DTO carrying its completion and favourite flags. Paging is keyed on FavoritedAt. The
 * token returned here is the value the next request sends back as ContinuationToken, which makes
 * that request continue with older favourites.
 */
using MediatR;
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Dto.Mobile;
using Pelrilia.Core.Domain.Schema;

namespace Pelrilia.Application.Requests.Mobile;

/// <summary>
/// Response model for favorite documents
/// </summary>
public class FavoriteDocumentsResponseDto
{
    /// <summary>
    /// Holds only documents that passed the operator, deletion and access checks, in the order the
    /// document query returned them, not re-sorted by favourite time.
    /// </summary>
    public List<MobileDocumentDto> FavoriteDocuments { get; set; } = new();
    /// <summary>
    /// True when the status page came back full. With a page size of 10 and exactly 10 favourites,
    /// this is true and the following request returns an empty page.
    /// </summary>
    public bool HasMore { get; set; }
    /// <summary>
    /// FavoritedAt of the oldest status row on this page, in round-trip "O" format. It is null when
    /// there are no more pages or when that row has no FavoritedAt.
    /// </summary>
    public string? NextPageToken { get; set; }
    /// <summary>
    /// Counts the documents in this response only, not all of the user's favourites.
    /// </summary>
    public int TotalCount { get; set; }
}

/// <summary>
/// Specification for getting favorite user document statuses with pagination
/// </summary>
public class GetFavoriteUserDocumentStatusesSpecification : Ardalis.Specification.Specification<UserDocumentStatus>
{
    /// <summary>
    /// Newest favourite first, favourited before favoritedBefore when given; the page is cut by
    /// pageSize before documents are checked for operator, deletion or access.
    /// </summary>
    public GetFavoriteUserDocumentStatusesSpecification(string userId, int pageSize, DateTime? favoritedBefore = null)
    {
        // When favoritedBefore is null the time bound drops out, so the first page starts at the
        // newest favourite.
        Query
            .Where(s => s.UserId == userId && s.IsFavorite && (favoritedBefore == null || s.FavoritedAt < favoritedBefore))
            .OrderByDescending(s => s.FavoritedAt)
            .Take(pageSize);
    }
}

/// <summary>
/// Specification for getting documents by IDs
/// </summary>
public class GetDocumentsByIdsSpecification : Ardalis.Specification.Specification<SyncedDocument>
{
    /// <summary>
    /// Ids belonging to another operator or to deleted documents drop out silently, so the result
    /// can be shorter than documentIds. Folder is loaded so FolderPath can be filled.
    /// </summary>
    public GetDocumentsByIdsSpecification(Guid operatorId, List<Guid> documentIds)
    {
        Query
            .Where(d => d.Integration.OperatorId == operatorId && documentIds.Contains(d.Id) && !d.IsDeleted)
            .Include(d => d.Folder);
    }
}

/// <summary>
/// Query handler for getting favorite documents
/// </summary>
public class GetFavoriteDocumentsRequestHandler : IRequestHandler<GetFavoriteDocumentsRequest, FavoriteDocumentsResponseDto>
{
    private readonly IReadRepository<SyncedDocument> _documentRepository;
    private readonly IReadRepository<UserDocumentStatus> _statusRepository;
    private readonly ICurrentUser _currentUser;
    /// <summary>
    /// Decides whether the user sees every document of the operator or only an allowed id set.
    /// </summary>
    private readonly IUserDocumentAccessService _documentAccessService;
    private readonly Microsoft.Extensions.Logging.ILogger<GetFavoriteDocumentsRequestHandler> _logger;

    public GetFavoriteDocumentsRequestHandler(
        IReadRepository<SyncedDocument> documentRepository,
        IReadRepository<UserDocumentStatus> statusRepository,
        ICurrentUser currentUser,
        IUserDocumentAccessService documentAccessService,
        Microsoft.Extensions.Logging.ILogger<GetFavoriteDocumentsRequestHandler> logger)
    {
        _documentRepository = documentRepository;
        _statusRepository = statusRepository;
        _currentUser = currentUser;
        _documentAccessService = documentAccessService;
        _logger = logger;
    }

    public async Task<FavoriteDocumentsResponseDto> Handle(
        GetFavoriteDocumentsRequest request,
        CancellationToken cancellationToken)
    {
        var userId = _currentUser.GetUserId(); // Guid
        // Status rows store the user id as the Guid's string form, so lookups must use this same
        // format.
        var userIdString = userId.ToString(); // Convert to string for status repository
        // A missing operator claim raises UnauthorizedException. A present value that is not a
        // Guid makes Guid.Parse throw instead.
        var operatorId = Guid.Parse(_currentUser.GetOperatorId() ??
            throw new UnauthorizedException("Operator ID not found"));

        _logger.LogInformation(
            "Processing favorite documents request for user {UserId}, operator {OperatorId}",
            userId, operatorId);

        // Get favorite document IDs for this user (with pagination); a continuation token, the
        // FavoritedAt of the previous page's last favourite, goes on with the older ones.
        DateTime? favoritedBefore = DateTime.TryParse(request.ContinuationToken, null, System.Globalization.DateTimeStyles.RoundtripKind, out var before) ? before : null;
        // favoritedBefore is null when the token is missing or cannot be parsed, so such a request
        // restarts at the newest favourite.
        var favoriteStatuses = await _statusRepository.ListAsync(
            new GetFavoriteUserDocumentStatusesSpecification(userIdString, request.PageSize, favoritedBefore),
            cancellationToken);

        // No favourites on this page means the document and access queries are skipped.
        if (favoriteStatuses.Count == 0)
        {
            return new FavoriteDocumentsResponseDto
            {
                FavoriteDocuments = new List<MobileDocumentDto>(),
                HasMore = false,
                NextPageToken = null,
                TotalCount = 0
            };
        }

        var documentIds = favoriteStatuses.Select(s => s.DocumentId).ToList();

        // Get the actual documents with includes
        var documents = await _documentRepository.ListAsync(
            new GetDocumentsByIdsSpecification(operatorId, documentIds),
            cancellationToken);

        // Users with unrestricted access keep every document the operator query returned.
        if (!await _documentAccessService.HasUnrestrictedDocumentAccessAsync(cancellationToken).ConfigureAwait(false))
        {
            var allowed = await _documentAccessService.GetAllowedDocumentIdsAsync(cancellationToken).ConfigureAwait(false);
            // A restricted user with no allowed ids gets an empty page with HasMore false, even if
            // older favourites exist.
            if (allowed == null || allowed.Count == 0)
            {
                return new FavoriteDocumentsResponseDto
                {
                    FavoriteDocuments = new List<MobileDocumentDto>(),
                    HasMore = false,
                    NextPageToken = null,
                    TotalCount = 0
                };
            }

            // Filtering happens in memory on the already loaded page, so restricted users can
            // receive fewer documents than PageSize.
            documents = documents.Where(d => allowed.Contains(d.Id)).ToList();
        }

        // Create a dictionary for quick lookup of user statuses
        var statusDict = favoriteStatuses.ToDictionary(s => s.DocumentId);

        // Convert to mobile DTOs with user status
        var mobileDocuments = documents.Select(doc =>
        {
            // Every document here was selected by an id taken from favoriteStatuses, so a status
            // is expected, and the lookup still tolerates a miss.
            var status = statusDict.GetValueOrDefault(doc.Id);

            // Extract file extension for filtering (e.g., ".doc" or "doc")
            var trimmedFileName = doc.FileName?.Trim();
            // Example: " Report.PDF " trims to "Report.PDF", gives ".PDF" and becomes "pdf".
            // "README", or a null file name, has no extension and becomes "unknown".
            var extension = System.IO.Path.GetExtension(trimmedFileName);
            var fileType = string.IsNullOrEmpty(extension)
                ? "unknown"
                : extension.TrimStart('.').ToLowerInvariant();

            // DownloadUrl is a relative path built only from the document id.
            return new MobileDocumentDto
            {
                Id = doc.Id,
                Title = doc.Title,
                FileName = doc.FileName,
                ContentType = doc.ContentType,
                FileType = fileType,
                FileSize = doc.FileSize,
                FolderPath = doc.Folder?.Path,
                LastModified = doc.ExternalUpdatedAt,
                SyncedAt = doc.SyncedAt,
                Checksum = doc.Checksum,
                DownloadUrl = $"/integrations/sync/documents/{doc.Id}/download",
                IsCompleted = status?.IsCompleted ?? false,
                CompletedAt = status?.CompletedAt,
                IsFavorite = status?.IsFavorite ?? false,
                FavoritedAt = status?.FavoritedAt,
            };
        }).ToList();

        // The full-page test uses status rows, not mapped documents, so filtering never turns
        // HasMore off.
        var hasMore = favoriteStatuses.Count >= request.PageSize;

        // Last() is the oldest favourite on the page because statuses are ordered newest first.
        var response = new FavoriteDocumentsResponseDto
        {
            FavoriteDocuments = mobileDocuments,
            HasMore = hasMore,
            NextPageToken = hasMore ? favoriteStatuses.Last().FavoritedAt?.ToString("O") : null,
            TotalCount = mobileDocuments.Count
        };

        _logger.LogInformation(
            "Favorite documents request completed for user {UserId}. Returned {Count} favorite documents",
            userId, mobileDocuments.Count);

        return response;
    }
}
