namespace Pelrilia.Application.Integrations.GoogleDrive;

/// <summary>
/// A folder in the user's Drive together with its descendants and files.
/// </summary>
/// <param name="Id">Google Drive folder id.</param>
/// <param name="Name">Folder name.</param>
/// <param name="Folders">Direct child folders.</param>
/// <param name="Files">Direct child files.</param>
public sealed record DriveFolderNodeDto(
    string Id,
    string Name,
    IReadOnlyList<DriveFolderNodeDto> Folders,
    IReadOnlyList<DriveItemDto> Files);
