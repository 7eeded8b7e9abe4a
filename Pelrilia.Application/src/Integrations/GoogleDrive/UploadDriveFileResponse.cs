namespace Pelrilia.Application.Integrations.GoogleDrive;

/// <summary>
/// Metadata returned after a file is successfully created or updated.
/// </summary>
public sealed record UploadDriveFileResponse(
    string Id,
    string Name,
    string? WebViewLink,
    string? WebContentLink,
    string? MimeType,
    long? Size);
