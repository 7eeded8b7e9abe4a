namespace Pelrilia.Application.Integrations.GoogleDrive;

/// <summary>
/// Metadata for a Drive item.
/// </summary>
/// <param name="Id">Google Drive file id.</param>
/// <param name="Name">Display name.</param>
/// <param name="MimeType">MIME type (e.g. application/vnd.google-apps.folder or text/plain).</param>
/// <param name="ParentId">Parent folder id, or null when there is none.</param>
/// <param name="WebViewLink">Browser link for opening the file.</param>
/// <param name="WebContentLink">Direct download link, if available.</param>
/// <param name="Size">Byte length, if available.</param>
public sealed record DriveItemDto(
    string Id,
    string Name,
    string MimeType,
    string? ParentId,
    string? WebViewLink,
    string? WebContentLink,
    long? Size);
