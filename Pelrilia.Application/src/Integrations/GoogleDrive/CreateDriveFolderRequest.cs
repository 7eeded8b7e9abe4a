namespace Pelrilia.Application.Integrations.GoogleDrive;

/// <summary>
/// Parameters for creating a new Drive folder.
/// </summary>
/// <param name="Name">Folder display name.</param>
/// <param name="ParentId">Parent folder id.</param>
/// <param name="ShareWithEmail">Optional email to share the new folder with.</param>
public sealed record CreateDriveFolderRequest(string Name, string ParentId, string? ShareWithEmail = null);
