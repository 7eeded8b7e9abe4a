// Publication read models (bulletins, publication categories), filled from their entities by
// Mapster. OperatorName and IntegrationName are flattened from the navigations the queries load.
namespace Pelrilia.Application.Dto;

public class BulletinDto
{
    public Guid Id { get; set; }
    public Guid OperatorId { get; set; }
    public string? OperatorName { get; set; }
    public string? Title { get; set; }
    public string FileName { get; set; } = string.Empty;
    public string FileUrl { get; set; } = string.Empty;
    public long FileSize { get; set; }
    public string ContentType { get; set; } = string.Empty;
    public bool IsEnabled { get; set; }
    public DateTime CreatedOn { get; set; }
}

public class PublicationCategoryDto
{
    public Guid Id { get; set; }
    public Guid OperatorId { get; set; }
    public string? OperatorName { get; set; }
    public Guid IntegrationId { get; set; }
    public string? IntegrationName { get; set; }
    public string Name { get; set; } = string.Empty;
    public bool IsDefault { get; set; }
    public bool IsActive { get; set; }
    /// <summary>
    /// Documents of this category the requested role can see; null when no role was requested.
    /// </summary>
    public int? TotalDocumentsForRole { get; set; }
    public DateTime CreatedOn { get; set; }
}

public class PublicationCategoryDropdownDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public bool IsDefault { get; set; }
}
