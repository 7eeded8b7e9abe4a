// Document integration read models, filled from the Core schema entities by Mapster, plus the
// request bodies of the DMS status endpoints. Stored credentials (password, API key, refresh
// token) are left out on purpose.
namespace Pelrilia.Application.Dto;

public class DocumentIntegrationDto
{
    public Guid Id { get; set; }
    public Guid OperatorId { get; set; }
    /// <summary>
    /// Set by the list handler from the loaded Operator.
    /// </summary>
    public string? OperatorName { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Provider { get; set; } = string.Empty;
    public string BaseUrl { get; set; } = string.Empty;
    public string? Username { get; set; }
    public string? ProjectId { get; set; }
    public string? BaseFolder { get; set; }
    public DateTime? TokenExpiry { get; set; }
    public bool IsActive { get; set; }
    public bool IsAutoSync { get; set; }
    public int SyncIntervalMinutes { get; set; }
    public int FailedSyncAttempts { get; set; }
    public DateTime? LastSyncAt { get; set; }
    public DateTime? NextSyncAt { get; set; }
    public string? AllowedFileTypes { get; set; }
    public DateTime CreatedOn { get; set; }
}

public class DocumentIntegrationFolderDto
{
    public Guid Id { get; set; }
    public Guid IntegrationId { get; set; }
    public string ExternalFolderId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? ParentFolderId { get; set; }
    public string Path { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    /// <summary>
    /// Flattened by Mapster from Documents.Count; the folder queries load Documents.
    /// </summary>
    public int DocumentsCount { get; set; }
}

public class DocumentSyncLogDto
{
    public Guid Id { get; set; }
    public Guid IntegrationId { get; set; }
    /// <summary>
    /// Flattened from the Integration navigation, which the log queries load.
    /// </summary>
    public string? IntegrationName { get; set; }
    public string SyncType { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public DateTime StartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public int DocumentsProcessed { get; set; }
    public int DocumentsAdded { get; set; }
    public int DocumentsUpdated { get; set; }
    public int DocumentsDeleted { get; set; }
    public int DocumentsSkipped { get; set; }
    public string? ErrorMessage { get; set; }
    public string? Details { get; set; }
    public string? JobId { get; set; }
}

/// <summary>
/// One synced document. FolderName, IntegrationName and PublicationCategoryName are flattened
/// from the navigations the queries load.
/// </summary>
public class SyncedDocumentDto
{
    public Guid Id { get; set; }
    public Guid IntegrationId { get; set; }
    public string? IntegrationName { get; set; }
    public Guid FolderId { get; set; }
    public string? FolderName { get; set; }
    public string ExternalDocumentId { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public string ContentType { get; set; } = string.Empty;
    public long FileSize { get; set; }
    public string? Checksum { get; set; }
    public DateTime ExternalUpdatedAt { get; set; }
    public DateTime SyncedAt { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime? DeletedAt { get; set; }
    public bool IsEnabledForMobile { get; set; }
    public Guid? PublicationCategoryId { get; set; }
    public string? PublicationCategoryName { get; set; }
    /// <summary>
    /// Filled only by the all-documents handler, from the role lookup.
    /// </summary>
    public List<DocumentAssignedRoleDto> AssignedRoles { get; set; } = new();
}

/// <summary>
/// Identity role that can see a document. For operator roles Name is the user-facing label and
/// IdentityName the stored role name; for global roles IdentityName is null.
/// </summary>
public class DocumentAssignedRoleDto
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? IdentityName { get; set; }
}

public class SetIntegrationActiveStatusDto
{
    public bool IsActive { get; set; }
}

public class SetIntegrationAutoSyncStatusDto
{
    public bool IsAutoSync { get; set; }
}
