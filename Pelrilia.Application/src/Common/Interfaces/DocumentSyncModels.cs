/*
 * Plain data carriers for document synchronization: the outcome of a connection check, document
 * metadata as a source lists it, the change sets and counters of a sync run, and the tunable
 * settings for syncing and for log cleanup. Only ConnectionValidationResult has behaviour, in its
 * two factory methods. The settings classes hold nothing but defaults.
 */
namespace Pelrilia.Application.Common.Interfaces;

public class ConnectionValidationResult
{
    public bool IsValid { get; set; }
    public string? ErrorMessage { get; set; }
    public string? ErrorCode { get; set; }

    public static ConnectionValidationResult Success() => new() { IsValid = true };

    /// <summary>
    /// Success leaves ErrorMessage and ErrorCode null. Failure sets both of them and keeps IsValid
    /// false.
    /// </summary>
    public static ConnectionValidationResult Failure(string errorMessage, string errorCode) =>
        new() { IsValid = false, ErrorMessage = errorMessage, ErrorCode = errorCode };
}

/// <summary>
/// One document as a source (Google Drive, SharePoint, ClickHelp) lists it.
/// </summary>
public class DocumentMetadata
{
    public string ExternalId { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public string ContentType { get; set; } = string.Empty;
    public long FileSize { get; set; }
    public string? FolderPath { get; set; }
    public string? FolderName { get; set; }
    public DateTime LastModified { get; set; }
    public string? Checksum { get; set; }
    public string? DownloadUrl { get; set; }
    public Dictionary<string, string> Metadata { get; set; } = new();
}

public class SyncResult
{
    public List<DocumentMetadata> NewDocuments { get; set; } = new();
    public List<DocumentMetadata> UpdatedDocuments { get; set; } = new();
    /// <summary>
    /// Deletions are listed here as string ids, while FileChanges.DeletedFileIds holds Guids.
    /// </summary>
    public List<string> DeletedDocumentIds { get; set; } = new();
    public int TotalCount { get; set; }
    public bool HasMore { get; set; }
}

/// <summary>
/// New and changed remote documents, and the ids of stored documents that are gone remotely.
/// </summary>
public class FileChanges
{
    public List<DocumentMetadata> NewFiles { get; set; } = new();
    public List<DocumentMetadata> UpdatedFiles { get; set; } = new();
    /// <summary>
    /// These are Guids, while SyncResult.DeletedDocumentIds holds strings, so the two lists cannot
    /// be copied into each other directly.
    /// </summary>
    public List<Guid> DeletedFileIds { get; set; } = new();
}

public class StoredFileInfo
{
    public string StorageKey { get; set; } = string.Empty;
    public string Checksum { get; set; } = string.Empty;
    public long FileSize { get; set; }
}

public class SyncExecutionResult
{
    public Guid SyncLogId { get; set; }
    public string Status { get; set; } = string.Empty;
    public int DocumentsAdded { get; set; }
    public int DocumentsUpdated { get; set; }
    public int DocumentsDeleted { get; set; }
    public int DocumentsFailed { get; set; }
    public string? ErrorMessage { get; set; }
}

public class SyncSettings
{
    /// <summary>
    /// The product is computed in int arithmetic, giving 104,857,600 bytes (100 MiB), and then
    /// widened to long.
    /// </summary>
    public long MaxFileSizeBytes { get; set; } = 100 * 1024 * 1024;
    public int BatchSize { get; set; } = 20;
    /// <summary>
    /// This defaults to 0, so batches follow each other with no delay unless it is configured.
    /// </summary>
    public int BatchDelayMs { get; set; }
    /// <summary>
    /// Defaults to 10 when not configured.
    /// </summary>
    public int CheckpointUpdateInterval { get; set; } = 10;
}

public class SyncLogCleanupSettings
{
    public int RetentionDays { get; set; } = 90;
    public int BatchSize { get; set; } = 500;
}
