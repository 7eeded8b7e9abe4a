// Mobile app models: delta-sync pages and the documents they carry.
namespace Pelrilia.Application.Dto.Mobile;

/// <summary>
/// One delta-sync page. SyncTimestamp is where the next sync resumes; UpdatedFiles is always
/// empty (changed documents come in NewFiles).
/// </summary>
public class MobileSyncResponseDto
{
    public List<MobileDocumentDto> NewFiles { get; set; } = new();
    public List<MobileDocumentDto> UpdatedFiles { get; set; } = new();
    public List<Guid> DeletedFileIds { get; set; } = new();
    public DateTime SyncTimestamp { get; set; }
    public bool HasMore { get; set; }
    public string? NextPageToken { get; set; }
    public int TotalCount { get; set; }
}

/// <summary>
/// A synced document with the current user's status. FileType is the lower-case extension
/// ("unknown" if none).
/// </summary>
public class MobileDocumentDto
{
    public Guid Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public string ContentType { get; set; } = string.Empty;
    public string FileType { get; set; } = string.Empty;
    public long FileSize { get; set; }
    public string? FolderPath { get; set; }
    public DateTime LastModified { get; set; }
    public DateTime SyncedAt { get; set; }
    public string? Checksum { get; set; }
    public string DownloadUrl { get; set; } = string.Empty;
    public bool IsCompleted { get; set; }
    public DateTime? CompletedAt { get; set; }
    public bool IsFavorite { get; set; }
    public DateTime? FavoritedAt { get; set; }
}
