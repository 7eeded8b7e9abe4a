using Microsoft.Extensions.Logging;
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Dto.Mobile;
using Pelrilia.Core.Domain.Schema;

namespace Pelrilia.Application.Requests.Mobile;

public class GetDeltaSyncRequestHandler : IRequestHandler<GetDeltaSyncRequest, MobileSyncResponseDto>
{
    private readonly IReadRepository<SyncedDocument> _documentRepository;
    private readonly IReadRepository<UserDocumentStatus> _statusRepository;
    private readonly IRepository<DeviceSyncState> _deviceSyncRepository;
    private readonly ICurrentUser _currentUser;
    private readonly IUserDocumentAccessService _documentAccessService;
    private readonly ILogger<GetDeltaSyncRequestHandler> _logger;

    public GetDeltaSyncRequestHandler(
        IReadRepository<SyncedDocument> documentRepository,
        IReadRepository<UserDocumentStatus> statusRepository,
        IRepository<DeviceSyncState> deviceSyncRepository,
        ICurrentUser currentUser,
        IUserDocumentAccessService documentAccessService,
        ILogger<GetDeltaSyncRequestHandler> logger)
    {
        _documentRepository = documentRepository;
        _statusRepository = statusRepository;
        _deviceSyncRepository = deviceSyncRepository;
        _currentUser = currentUser;
        _documentAccessService = documentAccessService;
        _logger = logger;
    }

    /// <summary>
    /// Returns the active and deleted documents synced after the device's last sync, one page per
    /// call, and advances the device's stored timestamp.
    /// </summary>
    public async Task<MobileSyncResponseDto> Handle(GetDeltaSyncRequest request, CancellationToken cancellationToken)
    {
        var userId = _currentUser.GetUserId();
        var userIdStr = userId.ToString();
        // Mobile API: operator comes from JWT claims, not from request body
        var operatorIdStr = _currentUser.GetOperatorId()
            ?? throw new UnauthorizedException("Operator ID not found");
        // Throws FormatException if the claim is not a Guid.
        var operatorId = Guid.Parse(operatorIdStr);

        _logger.LogInformation(
            "Processing delta sync request for user {UserId}, operator {OperatorId}, device {DeviceId}, lastSync: {LastSync}",
            userId, operatorId, request.DeviceId, request.LastSyncTimestamp);

        // Get or create device sync state if DeviceId is provided
        DeviceSyncState? deviceState = null;
        // Precedence: a continuation token, then the request timestamp, then the stored device
        // timestamp, then DateTime.MinValue for a full sync.
        DateTime lastSync;

        if (!string.IsNullOrEmpty(request.DeviceId))
        {
            deviceState = await _deviceSyncRepository
                .FirstOrDefaultAsync(new GetDeviceSyncStateSpecification(userIdStr, request.DeviceId), cancellationToken);

            if (deviceState == null)
            {
                // First sync from this device - create initial state
                deviceState = new DeviceSyncState(userIdStr, request.DeviceId);
                await _deviceSyncRepository.AddAsync(deviceState, cancellationToken);
                lastSync = request.LastSyncTimestamp ?? DateTime.MinValue;
                _logger.LogInformation(
                    "First sync for device {DeviceId}, using lastSync: {LastSync}",
                    request.DeviceId, lastSync);
            }
            else
            {
                // Use provided timestamp or fall back to stored state
                lastSync = request.LastSyncTimestamp ?? deviceState.LastSyncTimestamp;
                _logger.LogInformation(
                    "Existing device {DeviceId}, using lastSync: {LastSync} (from request: {FromRequest}, device stored: {DeviceStored})",
                    request.DeviceId, lastSync, request.LastSyncTimestamp, deviceState.LastSyncTimestamp);
            }
        }
        else
        {
            // No device ID - just use provided timestamp or default to epoch
            lastSync = request.LastSyncTimestamp ?? DateTime.MinValue;
            _logger.LogInformation(
                "No device ID provided, using lastSync: {LastSync}",
                lastSync);
        }

        // A continuation token from the previous page goes on after the newest SyncedAt it returned.
        if (DateTime.TryParse(request.ContinuationToken, null, System.Globalization.DateTimeStyles.RoundtripKind, out var continueAfter))
        {
            lastSync = continueAfter;
        }

        // Get all allowed document IDs (null if user has unrestricted access)
        var allowedDocumentIds = await _documentAccessService.GetAllowedDocumentIdsAsync(cancellationToken);

        // An empty list means the user may see nothing, while null means unrestricted; the two
        // must stay distinct.
        if (allowedDocumentIds != null && allowedDocumentIds.Count == 0)
        {
            return new MobileSyncResponseDto
            {
                NewFiles = [],
                UpdatedFiles = [],
                DeletedFileIds = [],
                SyncTimestamp = DateTime.UtcNow,
                HasMore = false,
                NextPageToken = null,
                TotalCount = 0
            };
        }

        // Query for documents changed since last sync (using SyncedAt since we don't get update notifications)
        _logger.LogInformation(
            "Querying documents for operator {OperatorId} synced after {LastSync} (pageSize: {PageSize})",
            operatorId, lastSync, request.PageSize);

        // The query includes deleted documents, so deletions reach the device in the same page
        // stream.
        var allDocuments = await _documentRepository
            .ListAsync(new GetDocumentsSyncedAfterSpecification(operatorId, lastSync, request.PageSize + 1, true, allowedDocumentIds), cancellationToken);

        _logger.LogInformation(
            "Found {Count} documents synced after {LastSync}",
            allDocuments.Count, lastSync);

        // One row past the page tells whether more remain. The next page starts after the newest
        // SyncedAt returned, so a page that would end inside a run of equal SyncedAt values leaves
        // that run to the next page; a page that is one run throughout still goes on after it.
        var hasMore = allDocuments.Count > request.PageSize;
        if (hasMore)
        {
            var next = allDocuments[^1].SyncedAt;
            allDocuments.RemoveAt(allDocuments.Count - 1);
            if (allDocuments[0].SyncedAt != next)
            {
                allDocuments.RemoveAll(d => d.SyncedAt == next);
            }
        }

        // Separate active and deleted documents
        var activeDocuments = allDocuments.Where(d => !d.IsDeleted).ToList();
        var deletedDocuments = allDocuments.Where(d => d.IsDeleted).ToList();
        var documentIds = activeDocuments.Select(d => d.Id).ToList();

        // Get user's completion status for these documents
        var statuses = await _statusRepository
            .ListAsync(new GetUserDocumentStatusesSpecification(userIdStr, documentIds), cancellationToken);
        // ToDictionary throws if a user has two status rows for one document.
        var statusDict = statuses.ToDictionary(s => s.DocumentId);

        // Map to DTOs
        var newFiles = activeDocuments.Select(doc =>
        {
            var status = statusDict.GetValueOrDefault(doc.Id);
            var fileType = GetFileTypeFromFileName(doc.FileName);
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
                FavoritedAt = status?.FavoritedAt
            };
        }).ToList();

        // Get deleted document IDs
        var deletedFileIds = deletedDocuments.Select(d => d.Id).ToList();

        // The next sync starts one tick after the newest SyncedAt returned, so that document is
        // not resent. For example, 10:00:00.0000000 becomes 10:00:00.0000001.
        var syncTimestamp = allDocuments.Any()
            ? allDocuments.Max(d => d.SyncedAt).AddTicks(1) // Add 1 tick to avoid inclusive boundary
            : DateTime.UtcNow;

        // Update device sync state
        if (deviceState != null)
        {
            // The stored timestamp is the page end, not the current time, so later pages continue
            // from here.
            deviceState.UpdateSyncState(syncTimestamp, newFiles.Count + deletedFileIds.Count);
            await _deviceSyncRepository.UpdateAsync(deviceState, cancellationToken);
            _logger.LogInformation(
                "Updated device sync state for device {DeviceId} with timestamp {SyncTimestamp}",
                request.DeviceId, syncTimestamp);
        }

        var response = new MobileSyncResponseDto
        {
            NewFiles = newFiles,
            UpdatedFiles = [],
            DeletedFileIds = deletedFileIds,
            SyncTimestamp = syncTimestamp,
            HasMore = hasMore,
            NextPageToken = hasMore ? allDocuments.Last().SyncedAt.ToString("O") : null,
            TotalCount = newFiles.Count
        };

        _logger.LogInformation(
            "Delta sync completed for user {UserId}, device {DeviceId}. Returned {ActiveCount} active, {DeletedCount} deleted documents",
            userId, request.DeviceId, newFiles.Count, deletedFileIds.Count);

        return response;
    }

    /// <summary>
    /// Yields the lowercased extension without the dot, for example "Manual.PDF" gives "pdf"; names
    /// with no extension give "unknown".
    /// </summary>
    private static string GetFileTypeFromFileName(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
            return "unknown";

        var extension = Path.GetExtension(fileName?.Trim());
        if (string.IsNullOrEmpty(extension))
            return "unknown";

        return extension.TrimStart('.').ToLowerInvariant();
    }
}
