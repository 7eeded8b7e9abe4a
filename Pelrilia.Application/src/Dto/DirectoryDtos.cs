// Directory read models (contacts, links, emergency content), filled from their entities by
// Mapster. OperatorName is flattened from the Operator navigation when the query loads it.
namespace Pelrilia.Application.Dto;

public class OperatorContactDto
{
    public Guid Id { get; set; }
    public Guid OperatorId { get; set; }
    public string? OperatorName { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Type is a non-null string that is empty by default, so a missing type shows as empty rather
    /// than null.
    /// </summary>
    public string Type { get; set; } = string.Empty;
    public string? ShortLabel { get; set; }
    public string? Phone { get; set; }
    public string? PhoneSecondary { get; set; }
    public string? Email { get; set; }
    public string? Category { get; set; }
    public string? Department { get; set; }
    public string? Title { get; set; }
    public string? Notes { get; set; }
    public string? IconUrl { get; set; }
    /// <summary>
    /// GridPosition is nullable, unlike SortOrder, which reads 0 when not set.
    /// </summary>
    public int? GridPosition { get; set; }
    public bool IsEmergency { get; set; }
    public bool IsActive { get; set; }
    public int SortOrder { get; set; }
    public DateTime CreatedOn { get; set; }
}

public class OperatorLinkDto
{
    public Guid Id { get; set; }
    public Guid OperatorId { get; set; }
    public string? OperatorName { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? IconUrl { get; set; }
    public string? Category { get; set; }
    /// <summary>
    /// OpensInApp and RequiresAuth are plain flags, and both are false unless set.
    /// </summary>
    public bool OpensInApp { get; set; }
    public bool RequiresAuth { get; set; }
    public bool IsActive { get; set; }
    public int SortOrder { get; set; }
    public DateTime CreatedOn { get; set; }
}

public class EmergencyContentDto
{
    public Guid Id { get; set; }
    public Guid OperatorId { get; set; }
    public string? OperatorName { get; set; }
    /// <summary>
    /// Lang is a free string, and nothing here limits it to a set of codes.
    /// </summary>
    public string Lang { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    /// <summary>
    /// Content may be null even when Title is set.
    /// </summary>
    public string? Content { get; set; }
    public bool IsActive { get; set; }
    public DateTime CreatedOn { get; set; }
}
